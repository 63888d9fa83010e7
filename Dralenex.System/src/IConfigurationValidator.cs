using System;

namespace Dralenex.System
{
	public interface IConfigurationValidator
	{
		void DefineConfigurationValidators (string property, Action <string, ConfigurationValidator> define);
	}
}
