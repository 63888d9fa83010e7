using System.Collections.Generic;

namespace Dralenex.System
{
	public interface IUserConfigurationBroker <T> : IConfigurationBroker <T>
	{
		IEnumerable <ConfiguredObject <T>> GetConfiguredObjects (string key, User user);
	}
}
