/*
 * Serves templates as an HTTP handler, parsing the template lazily from either a configured
 * resource or an XML string. The constructor hands back an Initializer, whose setters fill the
 * handler's own fields or forward to the base handler's initializer. ParseTemplate runs once per
 * handler under a lock, storing either the template and its extensions or the failure. Template,
 * ParseException and SupportsExtension each trigger it first. TemplateParameters describes the
 * parameters a template accepts and can allow any name.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Dralenex.System
{
  public class TemplateHttpHandler : HttpHandler
  {
    private Configuration _Configuration;
    private ConfiguredObject<IResource> _ConfiguredResource;
    private string _Xml;

    private Script _FrameTitle;

    /// <summary>
    /// Fields are set through the returned initializer rather than through constructor arguments.
    /// </summary>
    public TemplateHttpHandler(out Initializer initializer)
    {
      initializer = (Initializer)CreateInitializer();
    }

    /// <summary>
    /// Without a configured resource, the handler was built from XML and reports a fixed
    /// placeholder name.
    /// </summary>
    public string FileName
    {
      get
      {
        if (_ConfiguredResource != null)
        {
          return _ConfiguredResource.Context.Source;
        }
        else
        {
          return "(Dynamic Template)";
        }
      }
    }

    public Script FrameTitle
    {
      get
      {
        return _FrameTitle;
      }
    }

    /// <summary>
    /// Wraps a base initializer created with false; the initialized flag goes only to the outer
    /// one.
    /// </summary>
    protected override ImmutableObjectInitializer _CreateInitializer(bool initialized)
    {
      return new Initializer(this, (HttpHandler.Initializer)base._CreateInitializer(false), initialized);
    }

    #region Template

    #region Parameters

    public class TemplateParameter
    {
      private string _Name;
      private bool _Scalar;

      public TemplateParameter(string name, bool scalar)
      {
        _Name = name;
        _Scalar = scalar;
      }

      public string Name
      {
        get
        {
          return _Name;
        }
      }

      public bool Scalar
      {
        get
        {
          return _Scalar;
        }
      }
    }

    /// <summary>
    /// Names are dictionary keys compared with the default case-sensitive comparer, and duplicate
    /// names in the constructor throw ArgumentException. An unknown name yields null, or, with
    /// AllowAny, a fresh parameter using the collection's Scalar default.
    /// </summary>
    public class TemplateParameters
    {
      private bool _AllowAny;
      private bool _Scalar;
      private Dictionary<string, TemplateParameter> _Parameters;

      public TemplateParameters(bool allowAny, bool scalar, IEnumerable<TemplateParameter> parameters)
      {
        _AllowAny = allowAny;
        _Scalar = scalar;
        _Parameters = new Dictionary<string, TemplateParameter>();
        if (parameters != null)
        {
          foreach (TemplateParameter parameter in parameters)
          {
            _Parameters.Add(parameter.Name, parameter);
          }
        }
      }

      public TemplateParameter this[string name]
      {
        get
        {
          if (_Parameters.ContainsKey(name))
          {
            return _Parameters[name];
          }
          else if (_AllowAny)
          {
            return new TemplateParameter(name, _Scalar);
          }
          else
          {
            return null;
          }
        }
      }

      public bool AllowAny
      {
        get
        {
          return _AllowAny;
        }
      }

      public bool Scalar
      {
        get
        {
          return _Scalar;
        }
      }
    }

    private TemplateParameters _Parameters;

    public TemplateParameters Parameters
    {
      get
      {
        return _Parameters;
      }
    }

    #endregion

    #region Xml

    private Template _Template;
    private List<string> _Extensions;
    private Exception _ParseException;
    private bool _Parsed;
    private object _ParseLock = new object();
    
    /// <summary>
    /// _Parsed is set even after a failure, so a broken template is not parsed again and its
    /// exception stays in _ParseException. A template supplied through the initializer skips
    /// parsing, though its extensions are still read. If anything here throws, _Extensions stays
    /// null.
    /// </summary>
    public void ParseTemplate()
    {
      lock (_ParseLock)
			{
      if (!_Parsed)
      {
        try
        {
          if (_Template == null && _ConfiguredResource != null)
          {
            _Template = TemplateParser.Parse(_Configuration, _ConfiguredResource.Object);
          }
          else if (_Template == null)
          {
            _Template = TemplateParser.Parse(_Configuration, _Xml);
          }
          _Extensions = new List<string>(_Template.GetExtensions());
        }
        catch (Exception ex)
        {
          _ParseException = ex;
        }
        _Parsed = true;
      }
      }
    }

    /// <summary>
    /// An exception set through the initializer stays unless parsing fails and replaces it.
    /// </summary>
    public Exception ParseException
    {
      get
      {
        ParseTemplate();
        return _ParseException;
      }
    }

    /// <summary>
    /// Only for handlers built from a configured resource; otherwise _ConfiguredResource is null
    /// and this throws.
    /// </summary>
    public IResource Resource
    {
      get
      {
        return _ConfiguredResource.Object;
      }
    }

    /// <summary>
    /// A leading dot is dropped and case is ignored, so ".HTM" matches "htm". "*" accepts any
    /// extension only when it is the sole entry. When parsing failed there is no list, and nothing
    /// is supported.
    /// </summary>
    public bool SupportsExtension(string extension)
    {
      ParseTemplate();
      if (!String.IsNullOrEmpty(extension) && extension[0] == '.')
      {
        extension = extension.Substring(1);
      }
      if (_Extensions != null)
      {
        if (_Extensions.Count == 1 && _Extensions[0] == "*")
        {
          return true;
        }
        else
        {
          return _Extensions.FindIndex(delegate(string s) { return s.Equals(extension, StringComparison.OrdinalIgnoreCase); }) != -1;
        }
      }
      else
      {
        return false;
      }
    }

    public Template Template
    {
      get
      {
        ParseTemplate();
        return _Template;
      }
    }

    public string Xml
    {
      get
      {
        return _Xml;
      }
    }

    /// <summary>
    /// A new document is built on each read, from the resource or by loading the XML string.
    /// </summary>
    public XmlDocument XmlDocument
    {
      get
      {
        if (_ConfiguredResource != null)
        {
          return _ConfiguredResource.Object.ToXmlDocument();
        }
        else
        {
          XmlDocument xmlDocument = new XmlDocument();
          xmlDocument.LoadXml(_Xml);
          return xmlDocument;
        }
      }
    }

    #endregion

    #endregion

    /// <summary>
    /// Setters only: each writes straight into the handler under construction or forwards to the
    /// base handler's initializer.
    /// </summary>
    public new class Initializer : ImmutableObjectWithInitializer.Initializer<TemplateHttpHandler>
    {
      private HttpHandler.Initializer _HttpHandlerInitializer;

      public Initializer(TemplateHttpHandler @object, HttpHandler.Initializer httpHandlerInitializer, bool initialized)
        : base(@object, initialized)
      {
        _HttpHandlerInitializer = httpHandlerInitializer;
      }

      public string[] AccessAttributes
      {
        set
        {
          _HttpHandlerInitializer.AccessAttributes = (ImmutableList<string>)value;
        }
      }

      public bool Cacheable
      {
        set
        {
          _HttpHandlerInitializer.Cacheable = value;
        }
      }

      public Configuration Configuration
      {
        set
        {
          _Object._Configuration = value;
        }
      }

      public ConfiguredObject<IResource> ConfiguredResource
      {
        set
        {
          _Object._ConfiguredResource = value;
        }
      }

      public string Description
      {
        set
        {
          _HttpHandlerInitializer.Description = value;
        }
      }

      public Script FrameTitle
      {
        set
        {
          _Object._FrameTitle = value;
        }
      }

      public string ID
      {
        set
        {
          _HttpHandlerInitializer.ID = value;
        }
      }

      public bool LogEnabled
      {
        set
        {
          _HttpHandlerInitializer.LogEnabled = value;
        }
      }

      public TemplateParameters Parameters
      {
        set
        {
          _Object._Parameters = value;
        }
      }

      public Exception ParseException
      {
        set
        {
          _Object._ParseException = value;
        }
      }

      public Type ResponseType
      {
        set
        {
          _HttpHandlerInitializer.ResponseType = value;
        }
      }

      /// <summary>
      /// A template set here is used as given; ParseTemplate then only reads its extensions.
      /// </summary>
      public Template Template
      {
        set
        {
          _Object._Template = value;
        }
      }

      public string Url
      {
        set
        {
          _HttpHandlerInitializer.Url = value;
        }
      }

      public string Xml
      {
        set
        {
          _Object._Xml = value;
        }
      }
    }
  }
}
