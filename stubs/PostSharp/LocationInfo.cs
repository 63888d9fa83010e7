// Stands in for PostSharp.Reflection.LocationInfo (PostSharp): the field an aspect is put on.
using System.Reflection;

namespace PostSharp.Reflection
{
	public class LocationInfo
	{
		public FieldInfo FieldInfo { get; private set; }

		public string Name
		{
			get { return FieldInfo.Name; }
		}
	}
}
