/*
 * Gets and sets text by language id and string id, each call returning an ErrorCode.
 */
namespace Evlarel.Services.Ehmi.Services
{
	public interface IStringLocalizationService
	{
		ErrorCode GetStringResource(string languageId, string id, out string text);
		ErrorCode SetStringResource(string languageId, string id, string text);
	}

	/// <summary>Evlarel.Iec.Ehmi counts codes 0 to 9 as success.</summary>
	public enum ErrorCode { None, UnknownLanguage = 10, UnknownId = 11 }
}
