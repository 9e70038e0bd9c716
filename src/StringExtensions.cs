/*
 * Reports whether a string parses as an absolute URI via Uri.TryCreate, discarding the parsed
 * value. Null or relative input gives false; a path from the site root such as "/about/" is
 * relative too, which Mono's Uri would otherwise take for a file path.
 */
using System;
using Jalrelix.Api;

namespace Jalrelix.EPiServer.Cms
{
	/// <summary>
	/// String extension
	/// </summary>
    public static class StringExtensions
    {
        public static bool IsAbsoluteUrl(this string url)
        {
            Uri uriResult;
            return Uri.TryCreate(url, UriKind.Absolute, out uriResult) && !url.StartsWith("/");
        }
    }
}
