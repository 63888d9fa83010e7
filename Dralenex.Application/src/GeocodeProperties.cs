/*
 * Maps the Application/Geocode template to properties whose interpreter does no work, running no
 * children and returning its input unchanged.
 */
using System.Web.Caching;
using Dralenex;
using Dralenex.System;
using static Dralenex.System.Xml;
using Dralenex.Select;


using System.Data.OleDb;

namespace Dralenex.Application
{
  #region GeocodeProperties
  [Template("Application/Geocode")]
  public class GeocodeProperties : ApplicationElementProperties
  {
    #region Interpreters

    public sealed class Interpreter : TemplateInterpreter<GeocodeProperties>
    {
      public override GeocodeProperties Execute(Template template, GeocodeProperties geocode, ITemplateContext context)
      {
        // Returned as received; no field is read or set here.
        return geocode;
      }
    }

    #endregion
  }
  #endregion
}
