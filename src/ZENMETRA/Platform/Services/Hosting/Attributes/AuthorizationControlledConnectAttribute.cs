/*
 * Declares a data-free marker attribute, allowed at most once per interface; only its presence
 * matters.
 */
using System;

namespace ZENMETRA.Platform.Services.Hosting.Attributes
{
    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
    public class AuthorizationControlledConnectAttribute : Attribute
    {
    }
}
