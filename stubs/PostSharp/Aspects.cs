// Stands in for the PostSharp aspect types (PostSharp.Aspects) that Dralenex derives from, overrides and calls.
// Plain types only: there is no weaving, so no aspect runs and nothing builds the args.
using System;
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
	public class AdviceArgs
	{
		public object Instance { get; private set; }
	}

	public class Arguments
	{
		private object[] _Values;

		public object[] ToArray()
		{
			return _Values;
		}
	}

	public class MethodExecutionArgs : AdviceArgs
	{
		public MethodBase Method { get; private set; }
		public Arguments Arguments { get; private set; }
		public Exception Exception { get; private set; }
	}

	public class LocationInterceptionArgs : AdviceArgs
	{
		private LocationInfo _Location;

		public object GetCurrentValue()
		{
			return _Location.FieldInfo.GetValue(Instance);
		}

		public void ProceedGetValue()
		{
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
