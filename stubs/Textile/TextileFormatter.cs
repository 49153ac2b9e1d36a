// Stand-in for the Textile formatting library (namespace Textile) that the project links to: only the member
// the project calls.
using System;

namespace Textile
{
    public static class TextileFormatter
    {
        /// <summary>Turns inline Textile into HTML.</summary>
        public static string FormatString(string input)
        {
            throw new NotImplementedException();
        }
    }
}
