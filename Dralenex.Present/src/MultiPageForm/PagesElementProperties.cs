/*
 * Holds a list of pages and has no Template attribute of its own.
 */
using System.Collections.Generic;
using Dralenex.System;

namespace Dralenex.Present.MultiPageForm {
  public class PagesElementProperties : TemplateProperties {
    public List<PageProperties> Pages;
  }
}
