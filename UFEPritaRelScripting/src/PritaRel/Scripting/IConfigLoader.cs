/*
 * Declares operations to start a new configuration and to open or save one by file name.
 */
using System;
using PritaRel.Board;
using PritaRel.Config;
using PritaRel.Tools;

namespace PritaRel.Scripting
{
    public interface IConfigLoader
    {
        void NewConfig();
        bool OpenConfigFile(String x_filename);
        /// <summary>
        /// Callers may omit the file name, which then defaults to null.
        /// </summary>
        bool SaveConfigFile(String x_filename = null);
    }
}
