using System.Collections.Generic;

namespace Dralenex.System
{
	public interface IConfigurationBroker <T>
	{
		IEnumerable <ConfiguredObject <T>> GetConfiguredObjects (string key);

        IEnumerable <string> GetKeys ();
	}
}
