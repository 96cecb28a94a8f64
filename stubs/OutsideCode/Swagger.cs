// Stand-in for SwaggerWcf's parameter attribute (the SwaggerWcf package is not served here).
using System;

namespace SwaggerWcf.Attributes
{
  [AttributeUsage(AttributeTargets.Parameter)]
  public class SwaggerWcfParameterAttribute : Attribute
  {
    public bool Required { get; set; }
    public string Description { get; set; }
  }
}
