/*
 * Builds a case-insensitive registry of script-callable functions at initialization. It reflects
 * over the public static methods that return ScriptValue on each type marked with
 * ScriptFunctionsAttribute, and keys each one as "Namespace.MethodName". Each ScriptFunction wraps
 * one MethodInfo, and setting Method reads that method's attributes and signature once to work out
 * flags, return type, memoizer and script-visible parameter count. Callers find functions with
 * GetFunction, or pick one of two ExecuteUrl wrappers with GetExecuteUrlFunction. InvokeMemoized
 * caches results in the memoizer under a per-instance lock and registers them with
 * LongLivedObjectManager, which calls back into PurgeMemoizedResult to evict them. __Initialize
 * must have run before any static lookup, because __Functions is null until then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Dralenex.System
{
    public class ScriptFunction
    {
        /// <summary>
        /// Per-instance lock serializing every access to _Memoizer, both from InvokeMemoized and
        /// from the PurgeMemoizedResult callback.
        /// </summary>
        private object _MemoizedResultsLock = new object();

        /// <summary>
        /// Name-to-function registry built by __Initialize; its OrdinalIgnoreCase comparer makes
        /// lookups ignore casing.
        /// </summary>
        private static Dictionary<string, ScriptFunction> __Functions;
        /// <summary>
        /// Wrappers for TemplateInterpreter's ExecuteUrl and PublicExecuteUrl; they are kept
        /// outside __Functions, so GetFunction cannot reach them.
        /// </summary>
        private static ScriptFunction __ExecuteUrlFunction;
        private static ScriptFunction __PublicExecuteUrlFunction;

        public ScriptFunction(string name)
        {
            _Name = name;
        }

        public BuiltInAttribute BuiltIn
        {
            get { return _BuiltIn; }
        }

        public bool ConfigurationParameter
        {
            get { return _ConfigurationParameter; }
        }

        public bool ContextParameter
        {
            get { return _ContextParameter; }
        }

        /// <summary>
        /// Reads the attribute from _Method on every access instead of caching it; returns null
        /// when the method has none.
        /// </summary>
        public string Documentation
        {
            get
            {
                ScriptFunctionDocumentationAttribute scriptFunctionDocumentationAttribute = (ScriptFunctionDocumentationAttribute)Attribute.GetCustomAttribute(_Method, typeof(ScriptFunctionDocumentationAttribute));

                if (scriptFunctionDocumentationAttribute != null)
                {
                    return scriptFunctionDocumentationAttribute.Documentation;
                }

                return null;
            }
        }

        /// <summary>
        /// Example1 to Example3 all read the same ScriptFunctionExampleAttribute and yield null
        /// when it is absent.
        /// </summary>
        public string Example1
        {
            get
            {
                ScriptFunctionExampleAttribute scriptFunctionExampleAttribute = (ScriptFunctionExampleAttribute)Attribute.GetCustomAttribute(_Method, typeof(ScriptFunctionExampleAttribute));

                if (scriptFunctionExampleAttribute != null)
                {
                    return scriptFunctionExampleAttribute.Example1;
                }

                return null;
            }
        }

        public string Example2
        {
            get
            {
                ScriptFunctionExampleAttribute scriptFunctionExampleAttribute = (ScriptFunctionExampleAttribute)Attribute.GetCustomAttribute(_Method, typeof(ScriptFunctionExampleAttribute));

                if (scriptFunctionExampleAttribute != null)
                {
                    return scriptFunctionExampleAttribute.Example2;
                }

                return null;
            }
        }

        public string Example3
        {
            get
            {
                ScriptFunctionExampleAttribute scriptFunctionExampleAttribute = (ScriptFunctionExampleAttribute)Attribute.GetCustomAttribute(_Method, typeof(ScriptFunctionExampleAttribute));

                if (scriptFunctionExampleAttribute != null)
                {
                    return scriptFunctionExampleAttribute.Example3;
                }

                return null;
            }
        }

        /// <summary>
        /// A null user gets the ExecuteUrl wrapper and any non-null user gets the PublicExecuteUrl
        /// wrapper.
        /// </summary>
        public static ScriptFunction GetExecuteUrlFunction(User user)
        {
            if (user == null)
            {
                return __ExecuteUrlFunction;
            }
            else
            {
                return __PublicExecuteUrlFunction;
            }
        }

        /// <summary>
        /// Returns null for an unregistered name instead of throwing; the key's casing does not
        /// matter.
        /// </summary>
        public static ScriptFunction GetFunction(string functionName)
        {
            ScriptFunction scriptFunction;

            __Functions.TryGetValue(functionName, out scriptFunction);

            return scriptFunction;
        }

        /// <summary>
        /// Iterator over the registry keys, evaluated lazily and in the dictionary's own
        /// enumeration order.
        /// </summary>
        public static IEnumerable<string> GetFunctionNames()
        {
            foreach (string functionName in __Functions.Keys)
            {
                yield return functionName;
            }
        }

        /// <summary>
        /// Only methods whose return type is exactly ScriptValue are registered. Two methods
        /// yielding the same key, such as overloads, make Dictionary.Add throw an ArgumentException
        /// during initialization.
        /// </summary>
        [InvokeDuringInitialization]
        private static void __Initialize()
        {
            __Functions = new Dictionary<string, ScriptFunction>(StringComparer.OrdinalIgnoreCase);

            foreach (Type type in Configuration.GetApplicationTypes(typeof(ScriptFunctionsAttribute)))
            {
                ScriptFunctionsAttribute scriptFunctionsAttribute = (ScriptFunctionsAttribute)Attribute.GetCustomAttribute(type, typeof(ScriptFunctionsAttribute));

                foreach (MethodInfo methodInfo in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (methodInfo.ReturnType == typeof(ScriptValue))
                    {
                        // A namespace "Text" with a method "Upper" gives the key and Name
                        // "Text.Upper"; the Method setter then derives all the metadata.
                        __Functions.Add(scriptFunctionsAttribute.Namespace + "." + methodInfo.Name, new ScriptFunction(scriptFunctionsAttribute.Namespace + "." + methodInfo.Name) { Method = methodInfo });
                    }
                }
            }

            // GetMethod matches the exact (ScriptFunctionContext, ScriptValue) signature, so the
            // Method setter marks both wrappers with ContextParameter and a ParameterCount of 1.
            __ExecuteUrlFunction = new ScriptFunction("ExecuteUrl") { Method = typeof(TemplateInterpreter).GetMethod("ExecuteUrl", new Type[] { typeof(ScriptFunctionContext), typeof(ScriptValue) }) };
            __PublicExecuteUrlFunction = new ScriptFunction("PublicExecuteUrl") { Method = typeof(TemplateInterpreter).GetMethod("PublicExecuteUrl", new Type[] { typeof(ScriptFunctionContext), typeof(ScriptValue) }) };
        }

        /// <summary>
        /// Usable only when Memoized is true, since _Memoizer is otherwise null. The parameters
        /// become the cache key, and the memoizer is initialized with the first caller's
        /// configuration. A miss invokes the method and wraps the result, with PurgeMemoizedResult
        /// registered as its eviction callback.
        /// </summary>
        public ScriptValue InvokeMemoized(Configuration configuration, object[] parameters)
        {
            MemoizedParameters memoizedParameters = new MemoizedParameters(parameters);

            lock (_MemoizedResultsLock)
            {
                if (!_Memoizer.Initialized)
                {
                    _Memoizer.Initialize(configuration);
                }

                MemoizedResult memoizedResult = _Memoizer.Get(memoizedParameters);

                if (memoizedResult != null)
                {
                    // Memoized value found.

                    return memoizedResult.Value;
                }
            }

            // No memoized value found; need to execute function.

            MemoizedResult newMemoizedResult = (MemoizedResult)LongLivedObjectManager.Add(new MemoizedResult((ScriptValue)_Method.Invoke(this, parameters), memoizedParameters, PurgeMemoizedResult), ObjectSize.Small);

            // The method runs outside the lock, so two threads that miss together can both invoke
            // it; only the store is serialized with Get and Purge.
            lock (_MemoizedResultsLock)
            {
                _Memoizer.Memoize(newMemoizedResult, memoizedParameters);
            }

            return newMemoizedResult.Value;
        }

        /// <summary>
        /// True only when the method carries MemoizeAttribute, which causes the setter to create a
        /// memoizer.
        /// </summary>
        public bool Memoized
        {
            get { return _Memoizer != null; }
        }

        /// <summary>
        /// Derives all cached metadata from the assigned method, so every property except Name and
        /// the documentation ones depends on this setter having run.
        /// </summary>
        public MethodInfo Method
        {
            get { return _Method; }
            set
            {
                _Method = value;

                // Default value.
                _ReturnType = ScriptType.List;

                _BuiltIn = (BuiltInAttribute)Attribute.GetCustomAttribute(_Method, typeof(BuiltInAttribute));
                _Nondeterministic = Attribute.GetCustomAttribute(_Method, typeof(NondeterministicAttribute)) != null;
                _NonPublic = Attribute.GetCustomAttribute(_Method, typeof(NonpublicAttribute)) != null;

                MemoizeAttribute memoizedAttribute = (MemoizeAttribute)Attribute.GetCustomAttribute(_Method, typeof(MemoizeAttribute));

                if (memoizedAttribute != null)
                {
                    // The memoizer type is created through its parameterless constructor.
                    _Memoizer = (IMemoizer)Activator.CreateInstance(memoizedAttribute.MemoizerType);
                }

                ReturnTypeAttribute returnTypeAttribute = (ReturnTypeAttribute)Attribute.GetCustomAttribute(_Method, typeof(ReturnTypeAttribute));

                if (returnTypeAttribute != null)
                {
                    _ReturnType = returnTypeAttribute.ScriptType;
                    _PropertyFunctionsNamespace = returnTypeAttribute.PropertyFunctionsNamespace;
                }

                ParameterInfo[] parameterInfos = _Method.GetParameters();

                _ParameterCount = parameterInfos.Length;

                // Only the first parameter is checked, and Configuration wins over
                // ScriptFunctionContext. For (Configuration, ScriptValue, ScriptValue),
                // ConfigurationParameter is true and ParameterCount is 2.
                if (_ParameterCount > 0 && parameterInfos[0].ParameterType == typeof(Configuration))
                {
                    _ConfigurationParameter = true;
                    _ParameterCount = _ParameterCount - 1;
                }
                else if (_ParameterCount > 0 && parameterInfos[0].ParameterType == typeof(ScriptFunctionContext))
                {
                    _ContextParameter = true;
                    _ParameterCount = _ParameterCount - 1;
                }

                // A trailing array parameter marks the function as variadic, but it is still
                // counted in ParameterCount.
                if (parameterInfos.Length > 0 && parameterInfos[parameterInfos.Length - 1].ParameterType.IsArray)
                {
                    _VariableParameterCount = true;
                }
            }
        }

        public string Name
        {
            get { return _Name; }
        }

        /// <summary>
        /// Any function that takes a Configuration or context is reported as nondeterministic even
        /// without NondeterministicAttribute.
        /// </summary>
        public bool Nondeterministic
        {
            get { return _Nondeterministic || _ConfigurationParameter || _ContextParameter; }
        }

        public bool NonPublic
        {
            get { return _NonPublic; }
        }

        public int ParameterCount
        {
            get { return _ParameterCount; }
        }

        public string PropertyFunctionsNamespace
        {
            get { return _PropertyFunctionsNamespace; }
        }

        /// <summary>
        /// Called by LongLivedObjectManager to evict one result; removing it from the memoizer and
        /// from the manager happens under the same lock as lookups.
        /// </summary>
        public void PurgeMemoizedResult(ILongLivedObject @object)
        {
            MemoizedResult memoizedResult = (MemoizedResult)@object;

            lock (_MemoizedResultsLock)
            {
                _Memoizer.Purge(memoizedResult);

                LongLivedObjectManager.Remove(@object, default(ObjectSize));
            }
        }

        public ScriptType ReturnType
        {
            get { return _ReturnType; }
        }

        private string _Name;
        private MethodInfo _Method;
        private BuiltInAttribute _BuiltIn;
        private bool _Nondeterministic;
        private IMemoizer _Memoizer;
        private bool _NonPublic;
        private ScriptType _ReturnType;
        private string _PropertyFunctionsNamespace;
        /// <summary>
        /// Counts only the script-visible arguments, leaving out a leading Configuration or
        /// ScriptFunctionContext.
        /// </summary>
        private int _ParameterCount;
        private bool _VariableParameterCount;
        private bool _ConfigurationParameter;
        private bool _ContextParameter;

        public bool VariableParameterCount
        {
            get { return _VariableParameterCount; }
        }
    }
}
