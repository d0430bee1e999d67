/*
 * Reads and writes configuration values by name as untyped objects, and lists the controller and
 * device names.
 */
namespace Evlarel.Io.ProfinetStack.System.Services
{
	public interface IConfigurationService
	{
		ConfigurationErrorCode Read(string name, out object value);
		ConfigurationErrorCode Write(string name, object value);
		string GetControllerName();
		string[] GetDeviceNames();
	}

	public enum ConfigurationErrorCode { None }
}
