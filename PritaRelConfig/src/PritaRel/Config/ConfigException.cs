/*
 * Message-only exception, thrown here when a versioning entry lacks required data.
 */
using System;

namespace PritaRel.Config
{
    public class ConfigException : Exception
    {
        public ConfigException(string x_message)
            : base(x_message)
        {

        }
    }
}
