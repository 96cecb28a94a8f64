// Stand-in for the maker's ZENMETRA.Common localization and error repository (not served by any
// registry): resource attributes, the translator over them and the language of a culture.
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;
using ZENMETRA.Common.ErrorRepository;
using ZENMETRA.Common.ErrorRepository.Attributes;
using ZENMETRA.Common.Localization.Attributes;

namespace ZENMETRA.Common.ErrorRepository
{
  /// <summary>The initials put before the error codes of a resource enum.</summary>
  [AttributeUsage(AttributeTargets.Enum)]
  public class NProjectInitialsAttribute : Attribute
  {
    public NProjectInitialsAttribute(string initials, Type resourceType)
    {
      Initials = initials;
      ResourceType = resourceType;
    }

    public string Initials { get; private set; }
    public Type ResourceType { get; private set; }
  }
}

namespace ZENMETRA.Common.ErrorRepository.Attributes
{
  [AttributeUsage(AttributeTargets.Field)]
  public class NProjectErrorCodeAttribute : Attribute
  {
    public NProjectErrorCodeAttribute(int code) { Code = code; }

    public int Code { get; private set; }
  }
}

namespace ZENMETRA.Common.Localization.Attributes
{
  /// <summary>The resource (base name and a type of its assembly) holding one string per enum member.</summary>
  [AttributeUsage(AttributeTargets.Enum)]
  public class NLanguageResourceAttribute : Attribute
  {
    public NLanguageResourceAttribute(string baseName, Type resourceType)
    {
      BaseName = baseName;
      ResourceType = resourceType;
    }

    public string BaseName { get; private set; }
    public Type ResourceType { get; private set; }
  }
}

namespace ZENMETRA.Common.Localization.ResourcePool
{
  public static class NLanguageResourcePoolManager
  {
    /// <summary>
    /// The string named after the member, in the current UI culture; with showErrCode and a coded
    /// member, "Initials-code: " comes before it.
    /// </summary>
    public static string TranslateWithErrCode(Enum value, bool showErrCode)
    {
      var enumType = value.GetType();
      var resource = enumType.GetCustomAttribute<NLanguageResourceAttribute>();
      var name = value.ToString();
      var text = resource == null ? name :
        new ResourceManager(resource.BaseName, resource.ResourceType.Assembly).GetString(name, Thread.CurrentThread.CurrentUICulture) ?? name;
      var code = enumType.GetField(name).GetCustomAttribute<NProjectErrorCodeAttribute>();
      var initials = enumType.GetCustomAttribute<NProjectInitialsAttribute>();
      if (!showErrCode || code == null)
      {
        return text;
      }
      return string.Format("{0}-{1}: {2}", initials == null ? string.Empty : initials.Initials, code.Code, text).TrimStart('-');
    }
  }
}

namespace ZENMETRA.Common.Localization.Extensions
{
  public enum NLanguageType
  {
    English,
    Portuguese,
    Spanish,
    German,
    French
  }

  public static class CultureExtensions
  {
    /// <summary>The language of a culture; English for any language not listed.</summary>
    public static NLanguageType CultureInfoToLanguageTypeEnum(this CultureInfo culture)
    {
      switch (culture.TwoLetterISOLanguageName)
      {
        case "pt": return NLanguageType.Portuguese;
        case "es": return NLanguageType.Spanish;
        case "de": return NLanguageType.German;
        case "fr": return NLanguageType.French;
        default: return NLanguageType.English;
      }
    }
  }
}
