/*
 * Produces a random token as a GUID written as 32 hex digits without hyphens.
 */
using System;

namespace Oblatix.ManicTime.Server.Security
{
    public class TokenGenerator
    {
        public string Generate()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
