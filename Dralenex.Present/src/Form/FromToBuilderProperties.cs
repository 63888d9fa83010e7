/*
 * Describes a From/To date range builder bound to the Present.Form/Builder.FromTo template and
 * renders its HTML. The nested interpreter fills Properties with the style and required flag and
 * resolves an optional child calendar template into Calendar. Under YUI 2 it also writes an inline
 * dialog directly. WriteBuilder emits a panel whose hidden configuration block serializes those
 * Properties. Both renderings list month starts for From and month ends for To, walking backward
 * from LastPeriod toward FirstPeriod; with a calendar, WriteBuilder swaps the lists for text boxes
 * and writes the calendar once per side.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
   [Template("Present.Form/Builder.FromTo")]
   [TemplateChildren(typeof(CalendarBuilderProperties))]
   public class FromToBuilderProperties : BuilderProperties
   {
      /// <summary>
      /// Turns a parsed template into a configured builder; the instance it returns is the same
      /// object passed in, mutated in place.
      /// </summary>
      public sealed class Interpreter : TemplateInterpreter<FromToBuilderProperties>
      {
         public override FromToBuilderProperties Execute(Template template, FromToBuilderProperties fromToBuilder, ITemplateContext context)
         {
            var html = (HtmlWriter)context["$HtmlWriter"];
            var form = (FormProperties)context["$Form"];

            // Properties is replaced on every run, so values from an earlier execution do not
            // carry over; WriteBuilder serializes this dictionary into its configuration block.
            fromToBuilder.Properties = new Dictionary<string, object>();
            fromToBuilder.Properties["style"] = fromToBuilder.Style;
            fromToBuilder.Properties["required"] = fromToBuilder.Required;
            // Whatever the child CalendarBuilderProperties template yields lands here;
            // WriteBuilder switches from drop-down lists to text boxes plus calendars whenever it
            // is non-null.
            fromToBuilder.Calendar = ExecuteChild<CalendarBuilderProperties>(template, context);
            
            // Markup is written here only for YUI 2; for any other version Execute prepares
            // Properties and Calendar and writes nothing.
            if (html.YuiVersion == 2)
            {
                // The opening cell carries the Properties JSON as a comment attribute and names
                // the client component for the row.
                html.TableCellBeg("tr.$display=; colspan=3; tr.component=Dralenex.Present.Form.FromToBuilder; tr.#comment=?", fromToBuilder.Properties.ToJson());

                html.DivBeg();
                html.DivBeg("class=hd");
                html.Span(fromToBuilder.Title ?? "From/To Builder");
                html.DivEnd();
                html.DivBeg("class=bd; div.$width=21em;");
                html.TableBeg("class=form-input; cols=2");

                // From

                html.TableCellBeg("td.class=form-label; td.$width=4em");
                html.DivBeg("class=form-label; div.$width=4em");
                html.Label("From:", "for=; class=form-label");
                html.DivEnd();
                html.TableCellEnd();

                html.TableCellBeg("td.class=form-control");
                html.DivBeg("class=form-control");
                html.SelectBeg("select.$width=16em");
                // Unlike WriteBuilder, this list always begins with the four relative choices,
                // whose values are expressions rather than dates.
                html.Option("This Month Begin", "value=Date.ThisMonthBegin()");
                html.Option("Last Month Begin", "value=Date.LastMonthBegin()");
                html.Option("This Fiscal Year Begin", "value=Date.ThisFiscalYearBegin(FiscalYearBeginMonth)");
                html.Option("Last Fiscal Year Begin", "value=Date.LastFiscalYearBegin(FiscalYearBeginMonth)");

                var fromPeriod = fromToBuilder.LastPeriod;
                // Snapping to day 1 means a LastPeriod in mid-March yields March 1 as the first
                // concrete option, then February 1, and so on while the month start is not before
                // FirstPeriod.
                fromPeriod = new DateTime(fromPeriod.Year, fromPeriod.Month, 1);
                while (fromPeriod >= fromToBuilder.FirstPeriod)
                {
                    html.Option(fromPeriod.ToString("M/d/yyyy"), "value=?", fromPeriod.ToString("M/d/yyyy"));
                    fromPeriod = fromPeriod.AddMonths(-1);
                }

                html.SelectEnd();
                html.DivEnd();
                html.TableCellEnd();

                // To

                html.TableCellBeg("td.class=form-label; td.$width=4em");
                html.DivBeg("class=form-label; div.$width=4em");
                html.Label("To:", "for=; class=form-label");
                html.DivEnd();
                html.TableCellEnd();

                html.TableCellBeg("td.class=form-control");
                html.DivBeg("class=form-control");
                html.SelectBeg("select.$width=16em");
                html.Option("This Month End", "value=Date.ThisMonthEnd()");
                html.Option("Last Month End", "value=Date.LastMonthEnd()");
                html.Option("This Fiscal Year End", "value=Date.ThisFiscalYearEnd(FiscalYearBeginMonth)");
                html.Option("Last Fiscal Year End", "value=Date.LastFiscalYearEnd(FiscalYearBeginMonth)");

                var toPeriod = fromToBuilder.LastPeriod;
                // Starting at the first day of the month after LastPeriod and subtracting a day
                // gives that month's last day: mid-March becomes April 1, shown as March 31, then
                // March 1, shown as February 28 or 29.
                toPeriod = new DateTime(toPeriod.Year, toPeriod.Month, 1).AddMonths(1);
                // The test is made against the month start after each shown end, so when
                // FirstPeriod is a July 1 the last entry shown is June 30.
                while (toPeriod >= fromToBuilder.FirstPeriod)
                {
                    html.Option(toPeriod.AddDays(-1).ToString("M/d/yyyy"), "value=?", toPeriod.AddDays(-1).ToString("M/d/yyyy"));
                    toPeriod = toPeriod.AddMonths(-1);
                }

                html.SelectEnd();
                html.DivEnd();
                html.TableCellEnd();

                html.TableEnd();
                html.DivEnd();
                html.DivBeg("class=ft");
                // The OK button sits in a container tagged with the CloseBuilderButton client
                // component.
                html.DivBeg("class=form-button; div.$width=21em; div.$text-align=right; component=Dralenex.Present.Form.CloseBuilderButton");
                html.Input("value=OK; type=button; input.$height=3.5ex; input.$width=4em");
                html.DivEnd();
                html.DivEnd();
                html.DivEnd();
                html.TableCellEnd();
            }

            return fromToBuilder;
         }

      }

      /// <summary>
      /// Sent to the client through Properties["style"]; defaults to Range.
      /// </summary>
      [OptionalTemplateAttribute]
      public string Style = "Range";

      /// <summary>
      /// Oldest month offered; an unset field equals DateTime.MinValue, which Initialize replaces.
      /// </summary>
      [OptionalTemplateAttribute]
      public DateTime FirstPeriod;

      /// <summary>
      /// Newest month offered; Initialize defaults it to today. Only its year and month affect the
      /// lists.
      /// </summary>
      [OptionalTemplateAttribute]
      public DateTime LastPeriod;

      /// <summary>
      /// Without a calendar, adds a third table column holding a mode button beside each drop-down;
      /// with a calendar, passes null instead of readonly to the text boxes.
      /// </summary>
      [OptionalTemplateAttribute]
      public bool AllowManual;

      /// <summary>
      /// Set by Execute from the child template; when present it replaces both drop-down lists.
      /// </summary>
      public CalendarBuilderProperties Calendar;

      public override void Initialize(Template template, ITemplateContext context)
      {
         // After base initialization, FirstPeriod defaults to day 1 of the FiscalYearBeginMonth
         // setting, or month 7 when that setting is null, in the fixed base year. A non-numeric
         // setting makes Convert.ToInt32 throw, and one outside 1 to 12 makes the DateTime
         // constructor throw.
         base.Initialize(template, context);

         // Initialize default values.

         if (FirstPeriod == DateTime.MinValue) FirstPeriod = new DateTime(1996, Convert.ToInt32(context.Configuration.Settings["FiscalYearBeginMonth"] ?? "7"), 1);
         if (LastPeriod == DateTime.MinValue) LastPeriod = DateTime.Today;
      }

      public override void WriteBuilder(ITemplateContext context, HtmlWriter html)
      {
          // currentPeriod is the cursor for both lists and is reset from LastPeriod before the To
          // loop.
          DateTime currentPeriod = LastPeriod;

         html.DivBeg("class=present-control-from-to-builder; div.$padding=7px; div.$height=auto; div.$width=auto");
         // Serializes the Properties filled by Execute into a hidden div for the client component.
         html.DivBeg("class=-configuration; div.$display=none; div.#comment=?", Properties.ToJson());
         html.DivEnd();

         // Three columns hold the label, the drop-down and the manual mode button; with a
         // calendar, only the label and text box cells are written per side.
         html.TableBeg("cols=?", AllowManual && Calendar == null ? "3" : "2");
         
         // From

         html.TableCellBeg("td.$padding-bottom=5px"); html.Label("From:", "for=; class=form-label; label.$margin-right=0.5em"); html.TableCellEnd();
          
         if (Calendar == null) 
         {            
            html.TableCellBeg("td.$padding-bottom=5px; td.$width=?", AllowManual ? "12.5em" : null);
            html.SelectBeg("class=-from-select -dropdownlist; select.$width=12em; select.$display=inline");
            // Relative choices appear only when Required; otherwise the list holds only concrete
            // month starts, and it is empty if LastPeriod's month starts before FirstPeriod.
            if (Required)
            {
               html.Option("This Month Begin", "value=Date.ThisMonthBegin()");
               html.Option("Last Month Begin", "value=Date.LastMonthBegin()");
               html.Option("This Fiscal Year Begin", "value=Date.ThisFiscalYearBegin(FiscalYearBeginMonth)");
               html.Option("Last Fiscal Year Begin", "value=Date.LastFiscalYearBegin(FiscalYearBeginMonth)");
            }

            currentPeriod = new DateTime(currentPeriod.Year, currentPeriod.Month, 1);
            while (currentPeriod >= FirstPeriod)
            {
               html.Option(currentPeriod.ToString("M/d/yyyy"), "value=?", currentPeriod.ToString("M/d/yyyy"));
               currentPeriod = currentPeriod.AddMonths(-1);
            }

            html.SelectEnd();
            // The text box starts hidden alongside the select.
            html.Input("type=text; class=-from-text -textbox; input.$width=12em; input.$display=none; title=Date Format: mm/dd/yyyy");
            html.TableCellEnd();

            if (AllowManual)
            {
               // The button id is built from a fresh GetNextId call, as are the OK and Cancel ids
               // below.
               html.TableCellBeg("td.$padding-bottom=5px"); html.Button("=", "button.id=?; button.class=present-button -from-mode; button.$width=2em; button.$margin-left=0px; button.$margin-right=0; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId()); html.TableCellEnd();
            }
         }
         else 
         {         
            html.TableCellBeg("td.$padding-bottom=5px");
            html.DivBeg("class=present-control-textbox");
            // With a calendar, the text box is paired with a ... button whose -from-build class
            // distinguishes it from the To side's -to-build.
            html.Input("type=text; class=-from-text -textbox; input.$width=12em; input.$display=none; title=Date Format: mm/dd/yyyy; readonly=?", AllowManual ? null : "readonly");
            html.DivBeg("div.$display=inline");
            html.Button("...", "button.type=button; button.class=present-button -from-build; button.$padding=0px 2px; button.$margin-left=2px; button.$margin-right=0px");
            html.DivEnd();
            html.DivEnd();
            html.TableCellEnd();
         }
         
         // To

         html.TableCellBeg("td.$width=3em;"); html.Label("To:", "for=; class=form-label; label.$margin-right=0.5em"); html.TableCellEnd();
         
         if (Calendar == null) 
         {
            html.TableCellBeg();
            html.SelectBeg("class=-to-select -dropdownlist; select.$width=12em; select.$display=inline");
            if (Required)
            {
               html.Option("This Month End", "value=Date.ThisMonthEnd()");
               html.Option("Last Month End", "value=Date.LastMonthEnd()");
               html.Option("This Fiscal Year End", "value=Date.ThisFiscalYearEnd(FiscalYearBeginMonth)");
               html.Option("Last Fiscal Year End", "value=Date.LastFiscalYearEnd(FiscalYearBeginMonth)");
            }

            currentPeriod = LastPeriod;
            // Same end-of-month derivation as in Execute: the day before each following month
            // start.
            currentPeriod = new DateTime(currentPeriod.Year, currentPeriod.Month, 1).AddMonths(1);
            while (currentPeriod >= FirstPeriod)
            {
               html.Option(currentPeriod.AddDays(-1).ToString("M/d/yyyy"), "value=?", currentPeriod.AddDays(-1).ToString("M/d/yyyy"));
               currentPeriod = currentPeriod.AddMonths(-1);
            }

            html.SelectEnd();
            html.Input("type=text; class=-to-text -textbox; input.$width=12em; input.$display=none; title=Date Format: mm/dd/yyyy");
            html.TableCellEnd();

            if (AllowManual)
            {
               html.TableCellBeg(); html.Button("=", "button.id=?; button.class=present-button -to-mode; button.$width=2em; button.$margin-left=0px; button.$margin-right=0; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId()); html.TableCellEnd();
            }
         }
         else 
         {
            html.TableCellBeg("td.$padding-bottom=5px");
            html.DivBeg("class=present-control-textbox");
            html.Input("type=text; class=-to-text -textbox; input.$width=12em; input.$display=none; title=Date Format: mm/dd/yyyy; readonly=?", AllowManual ? null : "readonly");
            html.DivBeg("div.$display=inline");
            html.Button("...", "button.type=button; button.class=present-button -to-build; button.$padding=0px 2px; button.$margin-left=2px; button.$margin-right=0px");
            html.DivEnd();
            html.DivEnd();
            html.TableCellEnd();
         }
         
         html.TableEnd();

         html.DivBeg("div.$text-align=right");
         html.Button("OK", "button.id=?; button.class=present-button -ok; button.$margin-right=5px; button.$margin-top=10px; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId());
         html.Button("Cancel", "button.id=?; button.class=present-button -cancel; button.$margin-right=0px;button.$margin-top=10px; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId());
         html.DivEnd();

         html.DivEnd();

         // The single Calendar instance is written twice; its prefix is set before each Write, so
         // the order matters, and the prefix is left as to afterward.
         if (Calendar != null)
         {
            Calendar.Properties["prefix"] = "from"; Calendar.Write(context, html);
            Calendar.Properties["prefix"] = "to"; Calendar.Write(context, html);
         }
      }      
   }
}
