using System;
using System.Collections.Generic;
using System.Reflection;

namespace Dralenex.System
{
    public delegate TemplateProperties CreateProperties (Template template, Configuration configuration,
        TemplateProperties prototype, Dictionary <FieldInfo, Exception> prototypeExceptions, bool trace);
}
