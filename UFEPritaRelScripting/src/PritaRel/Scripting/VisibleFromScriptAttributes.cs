/*
 * Empty marker attributes. Each NoInvoke variant derives from its base, so a search for the base
 * type also finds it. Interpreter reads VisibleFromSocketNoInvokeAttribute to call members without
 * marshalling to the main thread.
 */
using System;

namespace PritaRel.Scripting
{
    public class VisibleFromScriptAttribute : Attribute { }

    public class VisibleFromScriptNoInvokeAttribute : VisibleFromScriptAttribute { }

    public class VisibleFromSocketAttribute : Attribute { }

    public class VisibleFromSocketNoInvokeAttribute : VisibleFromSocketAttribute { }

    public class VisibleFromScriptRunOnSocketAttribute : Attribute { }

    public class VisibleFromScriptRunOnSocketNoInvokeAttribute : VisibleFromScriptRunOnSocketAttribute { }

    public class VisibleFromInterpreterAttribute : Attribute { }
}
