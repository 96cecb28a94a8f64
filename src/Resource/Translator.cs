using ZENMETRA.Common.Localization.ResourcePool;

namespace ZENMETRA.Platform.Services.Client.Resource
{
    public static class Translator
    {
        /// <summary>
        /// Extension method that turns a resource key into text, with its error code included when
        /// one exists unless told otherwise.
        /// </summary>
        public static string Translate(this ServicesClientResources lang, bool showErrCodeIfExists = true)
        {
            return NLanguageResourcePoolManager.TranslateWithErrCode(lang, showErrCodeIfExists);
        }
    }
}
