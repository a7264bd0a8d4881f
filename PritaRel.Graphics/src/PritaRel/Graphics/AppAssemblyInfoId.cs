/*
 * Holds descriptive assembly metadata strings as a plain value type with public fields.
 */
using System;
using PritaRel.Tools;


namespace PritaRel.Graphics
{
    public struct AppAssemblyInfoId
    {
        public string Description;
        public string Comments;
        public string Version;
        public string Company;
        public string Copyright;
    }
}
