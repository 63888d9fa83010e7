/*
 * Wraps a page already rendered by an inner HttpHtmlWriter in a complete HTML document. Write
 * stores the configuration, handler, context, user and inner writer, picks a frame style,
 * registers YUI and dralenex resources, then writes doctype, head, body opening, the inner page
 * and closing scripts. Head and _Scripts turn the collected links and scripts into tags, merging
 * local static resources that share a combine path into one URL. Frame and YuiVersion read the
 * inner writer, so most members work only after Write has set the fields; FrameBegin, FrameEnd,
 * Initialize and Head are virtual hooks.
 */
using System;
using System.Collections.Generic;
using Dralenex;
using HttpContext = System.Web.HttpContext;


namespace Dralenex.System
{
  [DynamicAttribute( "HttpHtmlFrameWriter" )]
  public class HttpHtmlFrameWriter : HttpHtmlWriter
  {
    /// <summary>
    /// These fields are assigned together at the start of Write; until then they are null, and
    /// members that read them, such as Frame, YuiVersion, ScriptDebug and ApplicationTitle, throw.
    /// </summary>
    private Configuration _Configuration;
    private HttpHandler _HttpHandler;
    private HttpContext _Context;
    private User _User;
    private HttpHtmlWriter _Http;

    public HttpHtmlFrameWriter( HttpContext httpContext )
      : base( httpContext )
    {
    }

    /// <summary>
    /// Appends the handler's version token to a local URL: "/a.css" with version "v2" becomes
    /// "/a.css?v2", and "/a.css?x=1" becomes "/a.css?x=1&amp;v2". A URL with no handler, or with a
    /// null version, is returned unchanged.
    /// </summary>
    private string _AddResourceVersion( string url )
    {
      // The placeholder host turns a root-relative path into an absolute Uri so AbsolutePath and
      // Query can be split out; url is expected to start with "/".
      Uri uri = new Uri( "http://localhost" + url );
      var httpHandler = _Configuration.HttpHandlers[ uri.AbsolutePath ];
      if ( httpHandler != null )
      {
        var response = httpHandler.CreateResponse( _Configuration, _Context, uri.AbsolutePath, _User );
        var version = response.GetVersion();
        return url + ( version != null ? ( String.IsNullOrEmpty( uri.Query ) ? "?" : "&" ) + version : "" );
      }
      else
      {
        return url;
      }
    }

    public virtual string ApplicationTitle
    {
      get
      {
        return _Configuration.Settings[ "ApplicationTitle" ];
      }
    }

    /// <summary>
    /// Returns the combine path that Head and _Scripts use as a grouping key, or null when nothing
    /// may be combined: under YUI 2, when no handler matches the path, or when the handler's
    /// response type is neither StaticResource nor a subclass of it.
    /// </summary>
    private string _CombineResourcePathAndName( string url )
    {
      if ( this._Http.YuiVersion == 2 )
      {
        return null;
      }
      else
      {
        Uri uri = new Uri( "http://localhost" + url );
        var httpHandler = _Configuration.HttpHandlers[ uri.AbsolutePath ];
        if ( httpHandler == null )
        {
          return null;
        }
        if ( httpHandler.ResponseType != typeof( StaticResource ) && !httpHandler.ResponseType.IsSubclassOf( typeof( StaticResource ) ) )
        {
          return null;
        }
        var staticResponse = (StaticResource)httpHandler.CreateResponse( _Configuration, _Context, uri.AbsolutePath, _User );
        return staticResponse.CombineResourcePathAndName;
      }
    }

    public Configuration Configuration
    {
      get
      {
        return _Configuration;
      }
    }

    public HttpContext Context
    {
      get
      {
        return _Context;
      }
    }

    /// <summary>
    /// Runs the matching handler's response in-process and writes its text output inline; the path
    /// must have a registered handler whose ProcessRequest returns an HttpTextWriter, or this
    /// throws.
    /// </summary>
    private void _EmbedResource( string url )
    {
      Uri uri = new Uri( "http://localhost" + url );
      var httpHandler = _Configuration.HttpHandlers[ uri.AbsolutePath ];
      var response = httpHandler.CreateResponse( _Configuration, _Context, uri.AbsolutePath, _User );
      var http = (HttpTextWriter)response.ProcessRequest();
      this.Write( http );
    }

    /// <summary>
    /// Frame properties are taken from the inner writer, so values the page set there apply to the
    /// frame.
    /// </summary>
    public override HttpHtmlFrameProperties Frame
    {
      get
      {
        return _Http.Frame;
      }
    }

    public virtual void FrameBegin()
    {
    }

    public virtual void FrameEnd()
    {
    }

    public virtual void Head()
    {
      // The window title is HTML-encoded so characters such as "<" or "&" in it cannot break the
      // markup.
      this.Write( "<title>" + HttpUtility.HtmlEncode( this.WindowTitle ) + "</title>", true );

      if ( this.YuiVersion == 2 )
      {
        this.Write( "<style type=\"text/css\">", true );
        this.Write( "html, body {background-color: transparent}", true );
        this.Write( "img {display: block}", true );
        this.Write( "</style>", true );
      }

      // Grouping state: resourcePaths[i] is the combine path for urlGroups[i], with "" marking an
      // embedded sheet and null a URL that cannot be merged; combinedResourcePath holds the
      // previous sheet's path.
      var resourcePaths = new List<string>();
      string combinedResourcePath = null;
      string resourcePath;
      var urlGroups = new List<List<string>>();
      combinedResourcePath = null;
      foreach ( var link in Links )
      {
        if ( link.Rel.Equals( "stylesheet", StringComparison.OrdinalIgnoreCase ) && link.Type.Equals( "text/css", StringComparison.OrdinalIgnoreCase ) )
        {
          string url;
          // Embedded sheets get "" so each forms its own group and is later inlined in a style
          // element; absolute URLs get null and are linked as they are.
          if ( link.Embed )
          {
            url = link.HRef;
            resourcePath = "";
          }
          else if ( link.HRef.StartsWith( "http://" ) || link.HRef.StartsWith( "https://" ) )
          {
            url = link.HRef;
            resourcePath = null;
          }
          else
          {
            // Local sheets get a versioned URL and, when combinable, their handler's combine path.
            url = HttpHandler.Version( _Configuration, _Context, _User, link.HRef );
            resourcePath = _CombineResourcePathAndName( url );
          }
          // A sheet joins the previous group only if its path is non-empty, equals the previous
          // one and that group holds at most 20 URLs, so a group can reach 21. The index lookup is
          // reached only then, after a group exists. For example, sheets A, B, C sharing
          // "/combine.css" with an absolute X between B and C give three groups: [A, B], [X], [C].
          if ( String.IsNullOrEmpty( resourcePath ) || resourcePath != combinedResourcePath || urlGroups[ urlGroups.Count - 1 ].Count > 20 )
          {
            // Start a new group of resources.
            resourcePaths.Add( resourcePath );
            urlGroups.Add( new List<string>() { url } );
          }
          else
          {
            // Add the resource URL to its group.
            urlGroups[ urlGroups.Count - 1 ].Add( url );
          }
          combinedResourcePath = resourcePath;
        }
        else if ( link.HRef.StartsWith( "http://" ) || link.HRef.StartsWith( "https://" ) )
        {
          // Non-stylesheet links are written at once, ahead of every grouped stylesheet; absolute
          // URLs are neither versioned nor rooted.
          this.Write( "<link href=\"" + link.HRef + "\" rel=\"" + link.Rel + "\" type=\"" + link.Type + "\"" + ( this.Xhtml ? " /" : "" ) + ">", true );
        }
        else
        {
          // Local links are versioned, prefixed with the application root, and registered as
          // related resources.
          string url = HttpHandler.Version( _Configuration, _Context, _User, link.HRef );
          this.Write( "<link href=\"" + Root.AppendPath( url ) + "\" rel=\"" + link.Rel + "\" type=\"" + link.Type + "\"" + ( this.Xhtml ? " /" : "" ) + ">", true );
          this.AddRelatedResource( url );
        }
      }

      for ( int i = 0; i < resourcePaths.Count; i++ )
      {
        // An embedded group always holds one URL, because an empty path never joins an existing
        // group.
        if ( resourcePaths[ i ] == "" )
        {
          this.Write( "<style type=\"text/css\">", true );
          this._EmbedResource( urlGroups[ i ][ 0 ] );
          this.Write( "</style>", true );
        }
        else
        {
          // A multi-URL group becomes one request to the combine path with each member URL
          // query-encoded as a parameter, such as "/combine.css?u1&u2", using "&amp;" in XHTML; a
          // one-URL group keeps its own URL.
          string url = urlGroups[ i ].Count > 1 ? resourcePaths[ i ] + "?" + String.Join( this.Xhtml ? "&amp;" : "&", urlGroups[ i ].ConvertAll<string>( s => HttpUtility.QueryStringEncode( s ) ).ToArray() ) : urlGroups[ i ][ 0 ];
          this.Write( "<link href=\"" + ( url.StartsWith( "http://" ) || url.StartsWith( "https://" ) ? url : Root.AppendPath( url ) ) + "\" rel=\"stylesheet\" type=\"text/css\"" + ( this.Xhtml ? " /" : "" ) + ">", true );
          this.AddRelatedResource( url );
        }
      }

      // Write all non-defer scripts.
      _Scripts( false );

      // Inline style blocks follow the non-deferred scripts, and no style element is written when
      // there are none.
      var styles = new List<string>( this.Styles );
      if ( styles.Count > 0 )
      {
        this.Write( "<style type=\"text/css\">", true );
        foreach ( string style in styles )
        {
          this.Write( style, true );
        }
        this.Write( "</style>", true );
      }
    }

    public HttpHtmlWriter Http
    {
      get
      {
        return _Http;
      }
    }

    public HttpHandler HttpHandler
    {
      get
      {
        return _HttpHandler;
      }
    }

    public virtual void Initialize()
    {
    }

    public virtual bool ScriptDebug
    {
      get
      {
        // The item must be a bool when present; a missing item reads as false.
        bool? b = (bool?)this._Context.Items[ "ScriptDebug" ];
        return b == null ? false : b.Value;
      }
    }

    /// <summary>
    /// Writes script tags for scripts whose Defer flag equals defer, grouped the same way Head
    /// groups stylesheets but with no embedded case; Head calls it with false and the closing part
    /// of Write with true.
    /// </summary>
    private void _Scripts( bool defer )
    {
      var resourcePaths = new List<string>();
      string combinedResourcePath = null;
      string resourcePath;
      var urlGroups = new List<List<string>>();
      combinedResourcePath = null;
      foreach ( var script in this.Scripts )
      {
        if ( script.Defer == defer )
        {
          string url;
          if ( script.Src.StartsWith( "http://" ) || script.Src.StartsWith( "https://" ) )
          {
            url = script.Src;
            resourcePath = null;
          }
          else
          {
            url = HttpHandler.Version( _Configuration, _Context, _User, script.Src );
            resourcePath = _CombineResourcePathAndName( url );
          }
          if ( String.IsNullOrEmpty( resourcePath ) || resourcePath != combinedResourcePath || urlGroups[ urlGroups.Count - 1 ].Count > 20 )
          {
            // Start a new group of resources.
            resourcePaths.Add( resourcePath );
            urlGroups.Add( new List<string>() { url } );
          }
          else
          {
            // Add the resource URL to its group.
            urlGroups[ urlGroups.Count - 1 ].Add( url );
          }
          combinedResourcePath = resourcePath;
        }
      }

      for ( int i = 0; i < resourcePaths.Count; i++ )
      {
        // Same combined-URL rule as for stylesheets; absolute URLs skip Root.AppendPath.
        string url = urlGroups[ i ].Count > 1 ? resourcePaths[ i ] + "?" + String.Join( this.Xhtml ? "&amp;" : "&", urlGroups[ i ].ConvertAll<string>( s => HttpUtility.QueryStringEncode( s ) ).ToArray() ) : urlGroups[ i ][ 0 ];
        this.Write( "<script src=\"" + ( url.StartsWith( "http://" ) || url.StartsWith( "https://" ) ? url : Root.AppendPath( url ) ) + "\" type=\"text/javascript\"></script>", true );
        this.AddRelatedResource( url );
      }
    }

    /// <summary>
    /// Reads only the context item, not the query string, frame or setting that Write also
    /// consults.
    /// </summary>
    public string Style
    {
      get
      {
        return (string)_Context.Items[ "FrameStyle" ] ?? "None";
      }
    }

    public User User
    {
      get
      {
        return _User;
      }
    }

    /// <summary>
    /// Falls back to the ApplicationTitle setting when the frame sets no title.
    /// </summary>
    public virtual string WindowTitle
    {
      get
      {
        return this.Frame.WindowTitle ?? this.ApplicationTitle;
      }
    }

    public void Write( string s, bool newLine )
    {
      this.Write( s );
    }

    /// <summary>
    /// The resolved style decides the output: "None" writes only the inner page, "Datapp" a reduced
    /// page with viewport and icon tags, and any other value the full frame with dralenex
    /// resources, node index and layout scripts.
    /// </summary>
    public void Write( Configuration configuration, HttpHandler httpHandler, HttpContext context, User user, HttpHtmlWriter http )
    {
      List<string> mergedResourcePaths = null;

      _Configuration = configuration;
      _HttpHandler = httpHandler;
      _Context = context;
      _User = user;
      _Http = http;
      // The frame copies the inner page's XHTML mode so the doctype, self-closing tags and query
      // separators match.
      this.Xhtml = http.Xhtml;

      // The first non-null source wins: the "Frame.Style" query parameter, the inner frame's
      // Style, the "FrameStyle" context item, then the "FrameStyle" setting; if all are null, the
      // Equals call below throws.
      string style = ( this.Context.Request.QueryString[ "Frame.Style" ] ?? this.Frame.Style ?? (string)this.Context.Items[ "FrameStyle" ] ?? this.Configuration.Settings[ "FrameStyle" ] );
      if ( !style.Equals( "None", StringComparison.OrdinalIgnoreCase ) )
      {

        if ( !style.Equals( "Datapp", StringComparison.OrdinalIgnoreCase ) )
        {

          // YUI 2 uses a fixed script list under the application root; YUI 3 paths start with the
          // "Yui3" setting.
          if ( this.YuiVersion == 2 )
          {
            this.AddLink( "/yui/build/reset_fonts/reset-fonts.css", "stylesheet", "text/css" );
            this.AddScript( "/yui/build/yahoo_dom_event/yahoo-dom-event.js" );
            this.AddScript( "/jquery/jquery-min.js" );
            this.AddScript( "/dralenex.js" );
            this.AddScript( "/custom.js" );
          }
          else
          {
            // The suffix is empty, selecting non-minified builds, when the "YUI3DebugEnabled"
            // setting is "Y" in any case; otherwise "-min" gives paths such as
            // "/build/yui/yui-min.js".
            var yui3DebugEnabled = ( configuration.Settings[ "YUI3DebugEnabled" ] != null && configuration.Settings[ "YUI3DebugEnabled" ].Equals( "Y", StringComparison.OrdinalIgnoreCase ) ) ? "" : "-min";
            this.AddLink( configuration.Settings[ "Yui3" ] + "/build/cssreset/reset-min.css", "stylesheet", "text/css" );
            this.AddLink( configuration.Settings[ "Yui3" ] + "/build/cssfonts/fonts-min.css", "stylesheet", "text/css" );
            this.AddScript( configuration.Settings[ "Yui3" ] + "/build/yui/yui" + yui3DebugEnabled + ".js" );
            this.AddScript( configuration.Settings[ "Yui3" ] + "/build/oop/oop" + yui3DebugEnabled + ".js" );
            this.AddScript( configuration.Settings[ "Yui3" ] + "/build/dom/dom" + yui3DebugEnabled + ".js" );
            this.AddScript( configuration.Settings[ "Yui3" ] + "/build/dom/dom-style-ie" + yui3DebugEnabled + ".js" );
            this.AddScript( configuration.Settings[ "Yui3" ] + "/build/event_custom/event-custom" + yui3DebugEnabled + ".js" );
            this.AddScript( configuration.Settings[ "Yui3" ] + "/build/event/event" + yui3DebugEnabled + ".js" );
            this.AddScript( configuration.Settings[ "Yui3" ] + "/build/node/node-base" + yui3DebugEnabled + ".js" );
            this.AddScript( "/dralenex-base.js" );
            // Deferred scripts are written by _Scripts(true) only after the layout script near the
            // end of the body.
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/io/io-base" + yui3DebugEnabled + ".js" );
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/io/io-form" + yui3DebugEnabled + ".js" );
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/event/event-touch" + yui3DebugEnabled + ".js" );
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/node/node" + yui3DebugEnabled + ".js" );
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/pluginhost/pluginhost" + yui3DebugEnabled + ".js" );
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/attribute/attribute-base" + yui3DebugEnabled + ".js" );
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/base/base-base" + yui3DebugEnabled + ".js" );
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/plugin/plugin" + yui3DebugEnabled + ".js" );
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/transition/transition" + yui3DebugEnabled + ".js" );
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/querystring/querystring-stringify-simple" + yui3DebugEnabled + ".js" );
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/cookie/cookie" + yui3DebugEnabled + ".js" );
            this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/json/json-parse" + yui3DebugEnabled + ".js" );

            // Add links to our YUI 3 CSS and JS resources.
            lock ( configuration.Lock )
            {
              // The dralenex resource list is built once per configuration and cached in its Items
              // under the lock, so concurrent requests neither build it twice nor read it
              // half-filled. It holds the keys under "/yui3/" whose file name starts with
              // "dralenex" and ends in ".css" or ".js".
              if ( !configuration.Items.ContainsKey( "DralenexResources" ) )
              {
                configuration.Items[ "DralenexResources" ] = new List<string>();
                foreach ( string resourceKey in configuration.Resources.Keys )
                {
                  if ( resourceKey.StartsWith( "/yui3/", StringComparison.OrdinalIgnoreCase ) )
                  {
                    string fileName = global::System.IO.Path.GetFileName( resourceKey );
                    if ( fileName.StartsWith( "dralenex", StringComparison.OrdinalIgnoreCase ) )
                    {
                      if ( fileName.EndsWith( ".css", StringComparison.OrdinalIgnoreCase ) || fileName.EndsWith( ".js", StringComparison.OrdinalIgnoreCase ) )
                      {
                        ( (List<string>)configuration.Items[ "DralenexResources" ] ).Add( resourceKey );
                      }
                    }
                  }
                }
              }
              foreach ( string resourceKey in (List<string>)configuration.Items[ "DralenexResources" ] )
              {
                // Only include style sheets for the detected browser.
                if ( resourceKey.EndsWith( ".css", StringComparison.OrdinalIgnoreCase ) )
                {
                  // Browser-specific sheets are chosen by file suffix. For example,
                  // "dralenex-ie7.css" is added only for IE 7.x, "-ie6-7.css" for IE 6 and 7, and
                  // "-touch.css" only for touch devices. A sheet without such a suffix is always
                  // added.
                  if (
                    ( !resourceKey.EndsWith( "-ie.css", StringComparison.OrdinalIgnoreCase ) || this.Browser == "IE" ) &&
                    ( !resourceKey.EndsWith( "-ie6.css", StringComparison.OrdinalIgnoreCase ) || ( this.Browser == "IE" && this.BrowserVersion >= 6 && this.BrowserVersion < 7 ) ) &&
                    ( !resourceKey.EndsWith( "-ie7.css", StringComparison.OrdinalIgnoreCase ) || ( this.Browser == "IE" && this.BrowserVersion >= 7 && this.BrowserVersion < 8 ) ) &&
                    ( !resourceKey.EndsWith( "-ie8.css", StringComparison.OrdinalIgnoreCase ) || ( this.Browser == "IE" && this.BrowserVersion >= 8 && this.BrowserVersion < 9 ) ) &&
                    ( !resourceKey.EndsWith( "-ie6-7.css", StringComparison.OrdinalIgnoreCase ) || ( this.Browser == "IE" && this.BrowserVersion >= 6 && this.BrowserVersion < 8 ) ) &&
                    ( !resourceKey.EndsWith( "-firefox.css", StringComparison.OrdinalIgnoreCase ) || this.Browser == "Firefox" ) &&
                    ( !resourceKey.EndsWith( "-safari.css", StringComparison.OrdinalIgnoreCase ) || this.Browser == "Safari" ) &&
                    ( !resourceKey.EndsWith( "-chrome.css", StringComparison.OrdinalIgnoreCase ) || this.Browser == "Chrome" ) &&
                    ( !resourceKey.EndsWith( "-touch.css", StringComparison.OrdinalIgnoreCase ) || this.Touch ) )
                  {
                    this.AddLink( resourceKey, "stylesheet", "text/css", false );
                  }
                }
                else
                {
                  // Every dralenex script is deferred, so it loads after the page body and the
                  // layout call.
                  this.AddDeferredScript( resourceKey, false );
                }
              }
            }

            // Custom resources are added after the dralenex ones, so their rules and scripts come
            // later in the page.
            if ( configuration.Resources[ "/yui3/custom.css" ] != null )
            {
              this.AddLink( "/yui3/custom.css", "stylesheet", "text/css", false );
            }
            if ( configuration.Resources[ "/yui3/custom.js" ] != null )
            {
              this.AddDeferredScript( "/yui3/custom.js", false );
            }
          }

          // Resources that Initialize adds come after the framework ones and before the inner
          // page's own links, scripts and styles.
          this.Initialize();
          
          // Add root document links, scripts, and styles to the frame.
          this.AddLinks( http.Links );
          this.AddScripts( http.Scripts );
          this.AddStyles( http.Styles );
          
          // Set the frame description.
          this.Description = http.Description;

          // The "dock" and "async" entries are registered before the body element is added under
          // "dock", whose ids GetIds("dock") reads later.
          this.NodeIndex.Add( null, "dock" );
          this.NodeIndex.Add( null, "async" );

          // Write out the document declaration.
          if ( !this.Xhtml )
          {
            this.Write( "<!DOCTYPE html PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" \"http://www.w3.org/TR/html4/loose.dtd\">" );
          }
          else
          {
            this.Write( "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">" );
          }
          this.HardNewLine();
          // Under YUI 3 the html and body elements get ids that the layout scripts can find.
          this.Write( "<html" + ( this.YuiVersion >= 3 ? " id=\"-html\"" : "" ) + ( this.Xhtml ? " xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"en\" lang=\"en\"" : "" ) + ">", true );
          this.Write( "<head>", true );
          if ( this.YuiVersion >= 3 )
          {
            this.Write( "<script type=\"text/javascript\">", true );
            // Declares the globals the later scripts share: __t__ is the start time for the ready
            // timing and __ROOT__ the application root path.
            this.Write( "var YUI_config, Y, __ROOT__, __t__;", true );
            this.Write( "__t__ = new Date().getTime();", true );
            this.Write( "__ROOT__ = '" + Root.URLPath + "';", true );
            this.Write( "YUI_config = {", true );
            // With debug on, the filter rewrites "-min.js" module paths to the plain ".js" files;
            // otherwise it keeps "-min.js". Both append the same query string.
            if ( configuration.Settings[ "YUI3DebugEnabled" ] != null && configuration.Settings[ "YUI3DebugEnabled" ].Equals( "Y", StringComparison.OrdinalIgnoreCase ) )
            {
              this.Write( "  filter: {searchExp: '-min\\\\.js', replaceStr: '.js?3.2.0'},", true );
            }
            else
            {
              this.Write( "  filter: {searchExp: '-min\\\\.js', replaceStr: '-min.js?3.2.0'},", true );
            }
            this.Write( "  modules: {", true );
            this.Write( "  }", true );
            this.Write( "};", true );
            this.Write( "</script>", true );
          }
          // Head writes the title, link, non-deferred script and style tags, and any raw
          // Frame.Html follows it.
          this.Head();
          if ( this.Frame.Html != null )
          {
            this.Write( this.Frame.Html, true );
          }
          this.Write( "</head>", true );
          this.Write( "<body" + ( this.YuiVersion >= 3 ? " id=\"" + this.NodeIndex.Add( "-body", "dock" ) + "\" class=\"dock\"" : "" ) + ">", true );

          if ( this.YuiVersion >= 3 )
          {
            this.Write( "<script type=\"text/javascript\">", true );
            // A YUI instance is created right after the body opens so scripts inside the page
            // content can use Y.
            this.Write( "Y = YUI(); Y.use('*');", true );
            this.Write( "</script>", true );
          }

          // FrameBegin writes subclass markup before the page content, paired with FrameEnd after
          // it.
          this.FrameBegin();
        }

        else
        {
          // Datapp uses a smaller fixed set of YUI 3 modules and adds no dralenex or custom
          // resources.
          var yui3DebugEnabled = ( configuration.Settings[ "YUI3DebugEnabled" ] != null && configuration.Settings[ "YUI3DebugEnabled" ].Equals( "Y", StringComparison.OrdinalIgnoreCase ) ) ? "" : "-min";
          // Datapp variant
          this.AddLink( configuration.Settings[ "Yui3" ] + "/build/cssreset/reset-min.css", "stylesheet", "text/css" );
          this.AddLink( configuration.Settings[ "Yui3" ] + "/build/cssfonts/fonts-min.css", "stylesheet", "text/css" );
          this.AddScript( configuration.Settings[ "Yui3" ] + "/build/yui/yui" + yui3DebugEnabled + ".js" );
          this.AddScript( configuration.Settings[ "Yui3" ] + "/build/oop/oop" + yui3DebugEnabled + ".js" );
          this.AddScript( configuration.Settings[ "Yui3" ] + "/build/dom/dom" + yui3DebugEnabled + ".js" );
          this.AddScript( configuration.Settings[ "Yui3" ] + "/build/dom/dom-style-ie" + yui3DebugEnabled + ".js" );
          this.AddScript( configuration.Settings[ "Yui3" ] + "/build/event_custom/event-custom-base" + yui3DebugEnabled + ".js" );
          this.AddScript( configuration.Settings[ "Yui3" ] + "/build/event/event-base" + yui3DebugEnabled + ".js" );
          this.AddScript( configuration.Settings[ "Yui3" ] + "/build/collection/collection" + yui3DebugEnabled + ".js" );
          this.AddScript( configuration.Settings[ "Yui3" ] + "/build/querystring/querystring" + yui3DebugEnabled + ".js" );
          this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/io/io-base" + yui3DebugEnabled + ".js" );
          this.AddDeferredScript( configuration.Settings[ "Yui3" ] + "/build/io/io-form" + yui3DebugEnabled + ".js" );

          // Add root document links, scripts, and styles to the frame, so that they are included within the <head/> section.
          this.AddLinks( http.Links );
          this.AddScripts( http.Scripts );
          this.AddStyles( http.Styles );
          this.Description = http.Description;
          // Datapp calls neither Initialize nor NodeIndex, and its doctype is HTML 4.01 whatever
          // Xhtml says.
          this.Write( "<!DOCTYPE html PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" \"http://www.w3.org/TR/html4/loose.dtd\">" );
          this.HardNewLine();

          this.Write( "<html>", true );
          this.Write( "<head>", true );

          // The viewport and icon tags are written only in the Datapp head.
          this.Write( "<meta name=\"viewport\" content=\"width=device-width, height=device-height, initial-scale=1.0, user-scalable=no\">", true );
          this.Write( "<link rel=\"apple-touch-icon-precomposed\" href=\"/images/apple-touch-icon.png?1\">", true );
          this.Write( "<link rel=\"shortcut icon\" href=\"/images/favicon.ico?1\">", true );

          this.Write( "<script type=\"text/javascript\">", true );
          this.Write( "var YUI_config, Y, __ROOT__, __t__;", true );
          this.Write( "__t__ = new Date().getTime();", true );
          this.Write( "__ROOT__ = '" + Root.URLPath + "';", true );
          this.Write( "YUI_config = {", true );
          if ( configuration.Settings[ "YUI3DebugEnabled" ] != null && configuration.Settings[ "YUI3DebugEnabled" ].Equals( "Y", StringComparison.OrdinalIgnoreCase ) )
          {
            this.Write( "  filter: {searchExp: '-min\\\\.js', replaceStr: '.js?3.2.0'},", true );
          }
          else
          {
            this.Write( "  filter: {searchExp: '-min\\\\.js', replaceStr: '-min.js?3.2.0'},", true );
          }
          this.Write( "  modules: {", true );
          this.Write( "  }", true );
          this.Write( "};", true );
          this.Write( "</script>", true );
          this.Head();
          if ( this.Frame.Html != null )
          {
            this.Write( this.Frame.Html, true );
          }
          this.Write( "</head>", true );
          this.Write( "<body>", true );
          this.Write( "<script type=\"text/javascript\">", true );
          this.Write( "Y = YUI(); Y.use('*');", true );
          this.Write( "</script>", true );
        }
      }

      // The inner page is written here for every style; with "None" it is the whole response.
      this.Write( http );

      if ( !style.Equals( "None", StringComparison.OrdinalIgnoreCase ) )
      {
        if ( !style.Equals( "Datapp", StringComparison.OrdinalIgnoreCase ) )
        {
          this.FrameEnd();

          if ( this.YuiVersion == 2 )
          {
            // Under YUI 2 a hidden onDOMReady element is appended after the content.
            this.Write( "<div id=\"onDOMReady\" style=\"display: none\"></div>", true );
          }
          if ( this.YuiVersion >= 3 )
          {
            this.Write( "<script type=\"text/javascript\">", true );
            // IE6 and IE7 are exact version ranges, while IE8 is set for any IE at version 8 or
            // later.
            this.Write( "YUI.Dralenex.IE6 = " + ( ( String.Equals( this.Browser, "IE", StringComparison.OrdinalIgnoreCase ) && this.BrowserVersion >= 6 && this.BrowserVersion < 7 ) ? "true" : "false" ) + ";", true );
            this.Write( "YUI.Dralenex.IE7 = " + ( ( String.Equals( this.Browser, "IE", StringComparison.OrdinalIgnoreCase ) && this.BrowserVersion >= 7 && this.BrowserVersion < 8 ) ? "true" : "false" ) + ";", true );
            this.Write( "YUI.Dralenex.IE8 = " + ( ( String.Equals( this.Browser, "IE", StringComparison.OrdinalIgnoreCase ) && this.BrowserVersion >= 8 ) ? "true" : "false" ) + ";", true );
            this.Write( "__t__ = new Date().getTime();", true );

            // The node index must be in the page before Y.Dralenex.layout runs.
            this.NodeIndex.WriteIndexDOM( this, false );

            // Layout starts out unconditional and becomes conditional only when every check below
            // passes.
            bool layoutConditional = false;
            string layoutCondition = null;
            // The "Dralenex/window" cookie holds "height|width|path", for example "800|1200|/home".
            // Layout is then skipped when the window size and path are unchanged, and a refresh of
            // the cache always lays out.
            if ( this.Context.Request.Cookies[ "Dralenex/window" ] != null && mergedResourcePaths != null && !HttpRequestStatic.RefreshCache )
            {
              var cookieValue = this.Context.Request.Cookies[ "Dralenex/window" ].Value;
              if ( cookieValue != null )
              {
                var values = cookieValue.Split( '|' );
                int cookieWinHeight;
                int cookieWinWidth;
                // The cookie must split into exactly three parts with integer height and width;
                // otherwise layout stays unconditional.
                if ( values.Length == 3
                    && !String.IsNullOrWhiteSpace( values[ 0 ] ) && int.TryParse( values[ 0 ], out cookieWinHeight )
                    && !String.IsNullOrWhiteSpace( values[ 1 ] ) && int.TryParse( values[ 1 ], out cookieWinWidth ) )
                {
                  layoutConditional = true;
                  // For "800|1200|/home" this builds "Y.DOM.winHeight() !== 800 ||
                  // Y.DOM.winWidth() !== 1200 || location.pathName !== '/home'"; single quotes in
                  // the path are doubled.
                  layoutCondition = "Y.DOM.winHeight() !== " + cookieWinHeight.ToString() + " || Y.DOM.winWidth() !== " + cookieWinWidth.ToString() + " || location.pathName !== '" + values[ 2 ].Replace( "'", "''" ) + "'";
                  // Any "dock" id not found in mergedResourcePaths cancels the condition, so
                  // layout runs every time.
                  foreach ( string id in this.NodeIndex.GetIds( "dock" ) )
                  {
                    if ( !mergedResourcePaths.Contains( id ) )
                    {
                      layoutConditional = false;
                      break;
                    }
                  }
                }
              }
            }
            if ( layoutConditional )
            {
              this.Write( "if (" + layoutCondition + ") {", true );
              this.Write( "  Y.Dralenex.layout();", true );
              this.Write( "}", true );
            }
            else
            {
              this.Write( "Y.Dralenex.layout();", true );
            }
            // Layout runs again on every resize, and Y.Dralenex.tab is called once.
            this.Write( "window.onresize = Y.Dralenex.layout;", true );
            this.Write( "Y.Dralenex.tab();", true );
            this.Write( "</script>", true );

            // Write all defer scripts.
            _Scripts( true );

            // A fresh YUI instance after the deferred scripts runs the async and plugin setup and
            // logs the milliseconds since __t__ was last reset.
            this.Write( "<script type=\"text/javascript\">", true );
            this.Write( "Y = YUI(); Y.use('*');", true );
            this.Write( "Y.Dralenex.async();", true );
            this.Write( "Y.Dralenex.plugin();", true );
            this.Write( "Y.log('ready: ' + (new Date().getTime() - __t__) + 'ms');", true );
            this.Write( "</script>", true );
          }
          // Include the Google analytics code, if required.
          if ( this.Configuration.Settings[ "FrameGoogleAnalyticsUANumber" ] != null )
          {
            this.Write( "<script type=\"text/javascript\">", true );
            this.Write( "var gaJsHost = ((\"https:\" == document.location.protocol) ? \"https://ssl.\" : \"http://www.\");", true );
            this.Write( "document.write(unescape(\"%3Cscript src='\" + gaJsHost + \"google-analytics.com/ga.js' type='text/javascript'%3E%3C/script%3E\"));", true );
            this.Write( "</script>", true );
            this.Write( "<script type=\"text/javascript\">", true );
            this.Write( "try {", true );
            // The setting's value is inserted as the tracker id; the loader script above picks the
            // ssl or www host by the page protocol.
            this.Write( "var pageTracker = _gat._getTracker(\"" + this.Configuration.Settings[ "FrameGoogleAnalyticsUANumber" ] + "\");", true );
            this.Write( "pageTracker._trackPageview();", true );
            this.Write( "} catch(err) {}", true );
            this.Write( "</script>", true );
          }
          this.Write( "</body>", true );
          this.Write( "</html>", true );
        }

        else
        {
          // Datapp variant.

          this.Write( "<script type=\"text/javascript\">", true );
          // Datapp resets the timer and lays out unconditionally, with no node index, tab, async
          // or plugin calls.
          this.Write( "__t__ = new Date().getTime();", true );
          this.Write( "Y.Dralenex.layout();", true );
          this.Write( "window.onresize = Y.Dralenex.layout;", true );
          this.Write( "</script>", true );

          // Write all defer scripts.
          _Scripts( true );

          this.Write( "<script type=\"text/javascript\">", true );
          this.Write( "Y = YUI(); Y.use('*');", true );
          this.Write( "Y.log('ready: ' + (new Date().getTime() - __t__) + 'ms');", true );
          this.Write( "</script>", true );

          // Include the Google analytics code, if required.
          if ( this.Configuration.Settings[ "FrameGoogleAnalyticsUANumber" ] != null )
          {
            // Same analytics block as in the full frame.
            this.Write( "<script type=\"text/javascript\">", true );
            this.Write( "var gaJsHost = ((\"https:\" == document.location.protocol) ? \"https://ssl.\" : \"http://www.\");", true );
            this.Write( "document.write(unescape(\"%3Cscript src='\" + gaJsHost + \"google-analytics.com/ga.js' type='text/javascript'%3E%3C/script%3E\"));", true );
            this.Write( "</script>", true );
            this.Write( "<script type=\"text/javascript\">", true );
            this.Write( "try {", true );
            this.Write( "var pageTracker = _gat._getTracker(\"" + this.Configuration.Settings[ "FrameGoogleAnalyticsUANumber" ] + "\");", true );
            this.Write( "pageTracker._trackPageview();", true );
            this.Write( "} catch(err) {}", true );
            this.Write( "</script>", true );
          }
          this.Write( "</body>", true );
          this.Write( "</html>", true );
        }
      }
    }

    public override int YuiVersion
    {
      get
      {
        // Taken from the inner writer, so the frame always renders for the same YUI version as the
        // page.
        return _Http.YuiVersion;
      }
    }
  }
}
