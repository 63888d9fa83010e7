/*
 * Declares data-only template classes for a group builder: a Label with a required name and text,
 * and a Category with a required name, an optional default and a list of Group children, each
 * needing a columns value. All of them use DataTemplateInterpreter and hold no logic of their own.
 */
using System.Collections.Generic;

using Dralenex.Present.Util;
using Dralenex.System;

namespace Dralenex.Present.Builder.Group {
  /// <summary>
  /// See Group template documentation.
  /// </summary>
  [Template("Present.Form.Builder.Group/Label", InterpreterType = typeof(DataTemplateInterpreter))]
  public class LabelProperties : TemplateProperties {
    [RequiredTemplateAttribute]
    public string Name;
    [RequiredTemplateAttribute]
    public string Text;
  }

  /// <summary>
  /// See Group template documentation.
  /// </summary>
  [Template("Present.Form.Builder.Group/Category", InterpreterType = typeof(DataTemplateInterpreter))]
  [TemplateChildren(typeof(Category.GroupProperties))]
  public class CategoryProperties : TemplateProperties {
    [RequiredTemplateAttribute]
    public string Name;
    [OptionalTemplateAttribute]
    public string Default;
    /// <summary>
    /// Not a template attribute; holds the Group children that the TemplateChildren attribute
    /// allows under a Category.
    /// </summary>
    public List<Category.GroupProperties> Groups;
  }
}

namespace Dralenex.Present.Builder.Group.Category {
  /// <summary>
  /// See Group template documentation.
  /// </summary>
  [Template("Present.Form.Builder.Group.Category/Group", InterpreterType = typeof(DataTemplateInterpreter))]
  public class GroupProperties : TemplateProperties {
    [RequiredTemplateAttribute]
    public string Columns;
  }
}
