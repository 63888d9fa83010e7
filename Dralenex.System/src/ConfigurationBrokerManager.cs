/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace Dralenex.System
{
	public class ConfigurationBrokerManager
	{
		public ConfigurationBrokerManager()
		{
		}
	}
}
