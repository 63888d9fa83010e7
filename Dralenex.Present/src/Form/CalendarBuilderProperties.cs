/*
 * Renders the static HTML for a calendar picker: a hidden block holding the builder's Properties
 * as JSON, a header row with left and right buttons around month and year dropdowns, a
 * seven-column grid of weekday headings and empty date cells, and a Close button. WriteBuilder
 * serializes whatever Properties holds at call time; Execute in the nested Interpreter replaces
 * that dictionary, so once Execute has run, the JSON carries only the required flag.
 */
using System;
using Dralenex.System;
using Dralenex.Present.Util;

namespace Dralenex.Present.Form
{
	[ Template("Present.Form/Builder.Calendar") ]
	public class CalendarBuilderProperties : BuilderProperties
	{
		/// <summary>
		/// Lower bound of the year dropdown; when null the list stops at 1996.
		/// </summary>
		[ OptionalTemplateAttribute ]
		public int? FirstYear;

		/// <summary>
		/// Upper bound of the year dropdown; when null it starts at the year after today.
		/// </summary>
		[ OptionalTemplateAttribute ]
		public int? LastYear;

		public override void WriteBuilder ( ITemplateContext context, HtmlWriter html )
		{
			html . DivBeg ( "class=present-control-calendar-builder; div.$padding=7px" );

			// The builder's Properties ride along as JSON in a hidden div so the page can read its
			// configuration without extra markup.
			html . DivBeg ( "class=-configuration; div.$display=none; div.#comment=?", Json.ToJson ( Properties ));
			html . DivEnd ();

			html . DivBeg ( "div.$align=center" );
			html . TableBeg ( "cols=4" );

			html . TableCellBeg ();
			html . DivBeg ( "class=-left -button; tabindex=0" );
			html . Image ( "src=~/images/left_builder.gif; height=8; width=9" );
			html . DivEnd ();
			html . TableCellEnd ();

			html . TableCellBeg ();
			html . SelectBeg ( "class=-month -dropdownlist; select.$width=7em" );
			// Month values are zero-based, from 0 for January to 11 for December.
			html . Option ( "January", "value=0" );
			html . Option ( "February", "value=1" );
			html . Option ( "March", "value=2" );
			html . Option ( "April", "value=3" );
			html . Option ( "May", "value=4" );
			html . Option ( "June", "value=5" );
			html . Option ( "July", "value=6" );
			html . Option ( "August", "value=7" );
			html . Option ( "September", "value=8" );
			html . Option ( "October", "value=9" );
			html . Option ( "November", "value=10" );
			html . Option ( "December", "value=11" );
			html . SelectEnd ();
			html . TableCellEnd ();

			html . TableCellBeg ();
			html . SelectBeg ( "class=-year -dropdownlist; select.$width=4.2em" );
			// Years are listed newest first: with both bounds null and today in year Y, the
			// options run Y+1, Y, … down to 1996; if FirstYear is greater than LastYear the loop
			// emits no options.
			for ( int year = LastYear ?? DateTime . Today . Year+1 ; year >= ( FirstYear ?? 1996 ) ; year -- )
				html . Option ( year . ToString () , "value=?", year . ToString () );
			html . SelectEnd ();
			html . TableCellEnd ();

			html . TableCellBeg ();
			html . DivBeg ( "class=-right -button; tabindex=0" );
			html . Image ( "src=~/images/right_builder.gif; height=8; width=9" );
			html . DivEnd ();
			html . TableCellEnd ();

			html . TableEnd ();

			html . TableBeg ( "cols=7; table.$margin-top=5px" );
			foreach ( string day in new [] { "S", "M", "T", "W", "T", "F", "S" } )
			{
				html . TableCellBeg ( "class=-day" );
				html . Span ( day, "" );
				html . TableCellEnd ();
			}
			// 42 cells are six rows of seven, enough for any month: a 31-day month whose first day
			// falls in the last column spans six weeks.
			for ( int i = 0 ; i < 42 ; i ++ )
			{
				html . TableCellBeg ( "class=-date" );
				html . TableCellEnd ();
			}
			html . TableEnd ();

			html . DivBeg ( "div.$text-align=right" );
			// The Close button takes a fresh id from GetNextId, so each rendering gets a distinct
			// button id.
			html . Button ( "Close", "button.id=?; button.class=present-button -close; button.$margin-right=5px; button.$margin-top=10px; button.type=button; button.data-identifier=Close", "present-button-" + html . GetNextId () );
			html . DivEnd ();
			html . DivEnd ();

			html . DivEnd ();
		}

		public sealed class Interpreter : TemplateInterpreter<CalendarBuilderProperties>
		{
			public override CalendarBuilderProperties Execute ( Template template, CalendarBuilderProperties calendarBuilder, ITemplateContext context )
			{
				HtmlWriter html = ( HtmlWriter ) context [ "$HtmlWriter" ];
				FormProperties form = ( FormProperties ) context [ "$Form" ];

				// A new dictionary is assigned on every Execute, so keys left from earlier runs
				// are dropped.
				calendarBuilder . Properties = new global::System . Collections . Generic . Dictionary<string, object> ();
				calendarBuilder . Properties [ "required" ] = calendarBuilder . Required;

				return calendarBuilder;
			}
		}
	}
}
