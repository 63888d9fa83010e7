/*
 * Renders a period picker: a dropdown of relative date expressions followed by concrete month-end
 * and month-begin dates, counting back from LastPeriod to FirstPeriod, with the entry matching
 * DefaultValue marked selected. Initialize fills in the range and DefaultValue, which WriteBuilder
 * reads and dereferences, so it must run first. WriteBuilder also emits a hidden text box for
 * manual entry, an optional mode-switch button, an optional count-and-unit row, and OK and Cancel
 * buttons. The nested Interpreter records the multiPeriod flag and, only when the writer's
 * YuiVersion is 2, writes a table-cell version of the same picker itself during Execute.
 */
using System;
using System.Collections.Generic;
using Dralenex.System;
using Dralenex.Present.Util;


namespace Dralenex.Present.Form
{
	[ Template ( "Present.Form/Builder.Period" ) ]
	public class PeriodBuilderProperties : BuilderProperties
	{
		/// <summary>
		/// DateTime.MinValue means unset; Initialize then replaces it with the fiscal-year start in
		/// 1996.
		/// </summary>
		[ OptionalTemplateAttribute ]
		public DateTime FirstPeriod;

		[ OptionalTemplateAttribute ]
		public DateTime LastPeriod;

		/// <summary>
		/// PeriodEnd gates every End option and the month-end dates, and PeriodBegin gates every
		/// Begin option and the month-begin dates; with both false only Today and Yesterday remain.
		/// </summary>
		[ OptionalTemplateAttribute ]
		public bool PeriodEnd = true;

		[ OptionalTemplateAttribute ]
		public bool PeriodBegin;

		/// <summary>
		/// Matched case-insensitively against the relative option labels, but with exact string
		/// equality against the M/d/yyyy date options, so a date default must be written without
		/// leading zeros.
		/// </summary>
		[ OptionalTemplateAttribute ]
		public string DefaultValue;

		/// <summary>
		/// Adds a count box and a Years/Quarters/Months dropdown below the date selector.
		/// </summary>
		[ OptionalTemplateAttribute ]
		public bool MultiPeriod;

		/// <summary>
		/// Allow manual input of dates (type=text)
		/// </summary>
		[ OptionalTemplateAttribute ]
		public bool AllowManual;

		public override void Initialize ( Template template, ITemplateContext context )
		{
			base.Initialize ( template, context );

			// The start month comes from the FiscalYearBeginMonth setting, "7" when the setting is
			// absent; a non-numeric value makes Convert.ToInt32 throw, and a number outside 1 to
			// 12 makes the DateTime constructor throw.
			if ( FirstPeriod == DateTime.MinValue )
				FirstPeriod = new DateTime ( 1996, Convert.ToInt32 ( context.Configuration.Settings [ "FiscalYearBeginMonth" ] ?? "7" ), 1 );

			if ( LastPeriod == DateTime.MinValue )
				LastPeriod = DateTime.Today;

			// Guarantees a non-null default, since WriteBuilder calls Equals on it.
			if ( DefaultValue == null )
				DefaultValue = "Last Month End";

			// Required is forced on whatever the template specified.
			Required = true;

		}

		public override void WriteBuilder ( ITemplateContext context, HtmlWriter html )
		{
			html.DivBeg ( "class=present-control-period-builder; div.$padding=7px; div.$height=auto; div.$width=auto" );

			html.DivBeg ( "div.$margin-bottom=5px" );
			html.SelectBeg ( "class=-date -dropdownlist; select.$width=12em; select.$display=inline" );
			// Option values are expression text such as Date.Today(), unlike the loop below, whose
			// date values are quoted literals.
			html.Option ( "Today", "value=Date.Today(); selected=?", DefaultValue.Equals ( "Today", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
			html.Option ( "Yesterday", "value=Date.Yesterday(); selected=?", DefaultValue.Equals ( "Yesterday", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
			if ( PeriodEnd )
				html.Option ( "This Month End", "value=Date.ThisMonthEnd(); selected=?", DefaultValue.Equals ( "This Month End", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
			if ( PeriodBegin )
				html.Option ( "This Month Begin", "value=Date.ThisMonthBegin(); selected=?", DefaultValue.Equals ( "This Month Begin", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
			if ( PeriodEnd )
				html.Option ( "Last Month End", "value=Date.LastMonthEnd(); selected=?", DefaultValue.Equals ( "Last Month End", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
			if ( PeriodBegin )
				html.Option ( "Last Month Begin", "value=Date.LastMonthBegin(); selected=?", DefaultValue.Equals ( "Last Month Begin", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
			// FiscalYearBeginMonth here is part of the expression string, not the configuration
			// value read in Initialize.
			if ( PeriodEnd )
				html.Option ( "This Fiscal Year End", "value=Date.ThisFiscalYearEnd(FiscalYearBeginMonth); selected=?", DefaultValue.Equals ( "This Fiscal Year End", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
			if ( PeriodBegin )
				html.Option ( "This Fiscal Year Begin", "value=Date.ThisFiscalYearBegin(FiscalYearBeginMonth); selected=?", DefaultValue.Equals ( "This Fiscal Year Begin", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
			if ( PeriodEnd )
				html.Option ( "Last Fiscal Year End", "value=Date.LastFiscalYearEnd(FiscalYearBeginMonth); selected=?", DefaultValue.Equals ( "Last Fiscal Year End", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
			if ( PeriodBegin )
				html.Option ( "Last Fiscal Year Begin", "value=Date.LastFiscalYearBegin(FiscalYearBeginMonth); selected=?", DefaultValue.Equals ( "Last Fiscal Year Begin", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
			DateTime period = this . LastPeriod;
			// Moves to the first day of the month after LastPeriod. For example, a LastPeriod on
			// the 15th gives the 1st of the next month, so the first end date emitted is the last
			// day of LastPeriod's own month.
			period = new DateTime ( period . Year, period . Month, 1 ) . AddMonths ( 1 );
			// The check happens before stepping back a month, so the final pass still emits the
			// begin date of the month before FirstPeriod's month when PeriodBegin is set.
			while ( period >= this . FirstPeriod )
			{
				if ( PeriodEnd )
					html . Option ( period.AddDays(-1).ToString("M/d/yyyy") , "value=?; selected=?", "'" + period . AddDays ( -1 ) . ToString ( "M/d/yyyy" ) + "'", DefaultValue == period.AddDays(-1).ToString("M/d/yyyy") ? "selected" : null );
				period = period . AddMonths ( -1 );
				if ( PeriodBegin )
					html . Option ( period . ToString ( "M/d/yyyy" ) , "value=?; selected=?", "'" + period . ToString ( "M/d/yyyy" ) + "'", DefaultValue == period.ToString("M/d/yyyy") ? "selected" : null );
			}
			html.SelectEnd ();
			// The manual-entry text box starts hidden; its title states the expected M/D/YYYY
			// format.
			html.Input ( "type=text; class=-date -textbox; input.$width=12em; input.$display=none; title=Dates must be in M/D/YYYY format." );
			if ( AllowManual )
				html.Button ( "=" , "button.id=?; button.class=present-button -date-mode; button.$margin-left=5px; button.$margin-right=0px; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId () );
			html.DivEnd ();

			if ( MultiPeriod )
			{
				html.DivBeg ( "div.$width=12em; div.$text-align=right;" );
				html.Label ( "For:", "class=form-label; label.$margin-right=0.5em" );
				html.Input ( "type=text; class=-periods -textbox; input.$width=2em" );
				html.SelectBeg ( "select.$width=7em; class=-periodtype -dropdownlist" );
				// A blank first option lets the unit stay unchosen.
				html.Option ( "", "" );
				html.Option ( "Years", "value='Years'" );
				html.Option ( "Quarters", "value='Quarters'" );
				html.Option ( "Months", "value='Months'" );
				html.SelectEnd ();
				html.DivEnd ();
			}

			html.DivBeg ( "div.$text-align=right" );
			// Each button draws its own id from GetNextId, so OK and Cancel never share an id.
			html.Button ( "OK", "button.id=?; button.class=present-button -ok; button.$margin-right=5px; button.$margin-top=10px; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId () );
			html.Button ( "Cancel", "button.id=?; button.class=present-button -cancel; button.$margin-right=0px;button.$margin-top=10px; button.type=button; button.data-identifier=OK", "present-button-" + html.GetNextId () );
			html.DivEnd ();

			html.DivEnd ();

		}

		public sealed class Interpreter : TemplateInterpreter<PeriodBuilderProperties>
		{
			public override PeriodBuilderProperties Execute ( Template template, PeriodBuilderProperties periodBuilder, ITemplateContext context )
			{
				HtmlWriter html = ( HtmlWriter ) context [ "$HtmlWriter" ];
				FormProperties form = ( FormProperties ) context [ "$Form" ];

				// This dictionary only feeds the JSON embedded in the row below; unlike the
				// calendar builder, it is not stored on the builder.
				var properties= new Dictionary<string, object> ();
				properties [ "multiPeriod" ] = periodBuilder . MultiPeriod;

				// Only a YuiVersion of 2 makes Execute write markup; for any other version,
				// Execute returns the builder without writing anything.
				if (html.YuiVersion == 2)
				{
					// The component name and the JSON ride on the row attributes.
					html . TableCellBeg ( "tr.$display=; colspan=3; tr.component=Dralenex.Present.Form.PeriodBuilder; tr.#comment=?" , Json.ToJson ( properties ) );
					html . DivBeg ();
					html . DivBeg ( "class=hd" );
					html . Span ( periodBuilder . Title ?? "Period Builder" );
					html . DivEnd ();

					html . DivBeg ( "class=bd; div.$width=21em;" );
					html . TableBeg ( "class=form-input; cols=2" );

					html . TableCellBeg ( "td.class=form-label; td.$width=4em" );
					html . DivBeg ( "class=form-label; div.$width=4em" );
					html . Label ( "As Of:" , "for=; class=form-label" );
					html . DivEnd ();
					html . TableCellEnd ();

					html . TableCellBeg ( "td.class=form-control" );
					html . DivBeg ( "class=form-control" );
					html . SelectBeg ( "select.$width=16em" );
					// The Equals calls throw if DefaultValue is still null, which is why
					// Initialize must have run before Execute.
					html . Option ( "Today", "value=Date.Today(); selected=?", periodBuilder . DefaultValue.Equals ( "Today", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
					html . Option ( "Yesterday", "value=Date.Yesterday(); selected=?", periodBuilder . DefaultValue.Equals ( "Yesterday", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
					if ( periodBuilder . PeriodEnd )
						html . Option ( "This Month End", "value=Date.ThisMonthEnd(); selected=?", periodBuilder . DefaultValue.Equals ( "This Month End", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
					if ( periodBuilder . PeriodBegin )
						html . Option ( "This Month Begin", "value=Date.ThisMonthBegin(); selected=?", periodBuilder . DefaultValue.Equals ( "This Month Begin", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
					if ( periodBuilder . PeriodEnd )
						html . Option ( "Last Month End", "value=Date.LastMonthEnd(); selected=?", periodBuilder . DefaultValue.Equals ( "Last Month End", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
					if ( periodBuilder . PeriodBegin )
						html . Option ( "Last Month Begin", "value=Date.LastMonthBegin(); selected=?", periodBuilder . DefaultValue.Equals ( "Last Month Begin", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
					if ( periodBuilder . PeriodEnd )
						html . Option ( "This Fiscal Year End", "value=Date.ThisFiscalYearEnd(FiscalYearBeginMonth); selected=?", periodBuilder . DefaultValue.Equals ( "This Fiscal Year End", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
					if ( periodBuilder . PeriodBegin )
						html . Option ( "This Fiscal Year Begin", "value=Date.ThisFiscalYearBegin(FiscalYearBeginMonth); selected=?", periodBuilder . DefaultValue.Equals ( "This Fiscal Year Begin", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
					if ( periodBuilder . PeriodEnd )
						html . Option ( "Last Fiscal Year End", "value=Date.LastFiscalYearEnd(FiscalYearBeginMonth); selected=?", periodBuilder . DefaultValue.Equals ( "Last Fiscal Year End", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
					if ( periodBuilder . PeriodBegin )
						html . Option ( "Last Fiscal Year Begin", "value=Date.LastFiscalYearBegin(FiscalYearBeginMonth); selected=?", periodBuilder . DefaultValue.Equals ( "Last Fiscal Year Begin", StringComparison.OrdinalIgnoreCase ) ? "selected" : null );
					DateTime period = periodBuilder . LastPeriod;
					// The same month walk as in WriteBuilder, with the same one-month overshoot
					// below FirstPeriod on the last pass.
					period = new DateTime ( period . Year, period . Month, 1 ) . AddMonths ( 1 );
					while ( period >= periodBuilder . FirstPeriod )
					{
						if ( periodBuilder . PeriodEnd )
							html . Option ( period.AddDays(-1).ToString("M/d/yyyy") , "value=?; selected=?", "'" + period . AddDays ( -1 ) . ToString ( "M/d/yyyy" ) + "'", periodBuilder . DefaultValue == period.AddDays(-1).ToString("M/d/yyyy") ? "selected" : null );
						period = period . AddMonths ( -1 );
						if ( periodBuilder . PeriodBegin )
							html . Option ( period . ToString ( "M/d/yyyy" ) , "value=?; selected=?", "'" + period . ToString ( "M/d/yyyy" ) + "'", periodBuilder . DefaultValue == period.ToString("M/d/yyyy") ? "selected" : null );
					}
					html . SelectEnd ();
					html . DivEnd ();
					html . TableCellEnd ();

					if ( periodBuilder . MultiPeriod )
					{
						html . TableCellBeg ( "td.class=form-label; td.$width=4em" );
						html . DivBeg ( "class=form-label; div.$width=4em" );
						html . Label ( "For:" , "for=; class=form-label" );
						html . DivEnd ();
						html . TableCellEnd ();

						html . TableCellBeg ( "" );
						html . TableBeg ( "cols=2" );
						html . TableCellBeg ( "td.class=form-control" );
						html . DivBeg ( "class=form-control" );
						// The count box here has class "text", not the -periods class that
						// WriteBuilder uses.
						html . Input ( "type=text; class=text; input.$width=2em" );
						html . DivEnd ();
						html . TableCellEnd ();

						html . TableCellBeg ( "td.class=form-control" );
						html . DivBeg ( "class=form-control; div.$padding-left=0.5em" );
						html . SelectBeg ( "select.$width=7em" );
						html . Option ( "", "" );
						html . Option ( "Years", "value='Years'" );
						html . Option ( "Quarters", "value='Quarters'" );
						html . Option ( "Months", "value='Months'" );
						html . SelectEnd ();
						html . DivEnd ();
						html . TableCellEnd ();
						html . TableEnd ();
						html . TableCellEnd ();
					}
					html . TableEnd ();
					html . DivEnd ();

					html . DivBeg ( "class=ft" );
					// The OK input is wrapped in a div tagged with the CloseBuilderButton
					// component rather than given its own handler.
					html . DivBeg ( "class=form-button; div.$width=21em; div.$text-align=right; component=Dralenex.Present.Form.CloseBuilderButton" );
					html . Input ( "value=OK; type=button; input.$height=3.5ex; input.$width=4em" );
					html . DivEnd ();
					html . DivEnd ();
					html . DivEnd ();
					html . TableCellEnd ();
				}

				// Returns the same instance it received, so anything set here stays on the
				// caller's object.
				return periodBuilder;

			}
		}
	}
}
