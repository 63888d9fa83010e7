// Stands in for the PostSharp aspect types (PostSharp.Aspects) that Dralenex derives from, overrides and calls.
// Plain types only: there is no weaving, so no aspect runs by itself; a caller may build the args and call the advice.
using System;
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
	public class AdviceArgs
	{
		public object Instance { get; set; }

		public AdviceArgs(object instance)
		{
			Instance = instance;
		}
	}

	public class Arguments
	{
		private readonly object[] _Values;

		public Arguments(params object[] values)
		{
			_Values = values ?? new object[0];
		}

		public object[] ToArray()
		{
			return (object[])_Values.Clone();
		}
	}

	public class MethodExecutionArgs : AdviceArgs
	{
		public MethodBase Method { get; set; }
		public Arguments Arguments { get; private set; }
		public Exception Exception { get; set; }

		public MethodExecutionArgs(object instance, Arguments arguments) : base(instance)
		{
			Arguments = arguments;
		}
	}

	public class LocationInterceptionArgs : AdviceArgs
	{
		public LocationInfo Location { get; private set; }
		public object Value { get; set; }

		public LocationInterceptionArgs(object instance, LocationInfo location) : base(instance)
		{
			Location = location;
		}

		public object GetCurrentValue()
		{
			return Location.FieldInfo.GetValue(Instance);
		}

		public void ProceedGetValue()
		{
			Value = GetCurrentValue();
		}
	}

	public interface IInstanceScopedAspect
	{
		object CreateInstance(AdviceArgs adviceArgs);
		void RuntimeInitializeInstance();
	}

	[Serializable, AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Class, AllowMultiple = true)]
	public abstract class OnExceptionAspect : Attribute
	{
		public virtual void OnException(MethodExecutionArgs args)
		{
		}
	}

	[Serializable, AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
	public abstract class LocationInterceptionAspect : Attribute
	{
		public virtual void RuntimeInitialize(LocationInfo locationInfo)
		{
		}

		public virtual void OnGetValue(LocationInterceptionArgs args)
		{
			args.ProceedGetValue();
		}
	}
}
