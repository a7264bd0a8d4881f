/*
 * Describes what the GUI menus need from the host application: the board link, the scripting
 * object, library settings, file names, the logo, assembly information, a monitoring callback and
 * a library version query.
 */
using Gdk;
using PritaRel.Board;
using UFE_PritaRel.Scripting;
using PritaRel.Tools;
using static PritaRel.Tools.Utils;

namespace PritaRel.Graphics
{
    public interface IGuiApplication
    {
        #region Properties

        /// <summary>Application board link object.</summary>
        BoardLink Link { get; }

        /// <summary>Application scripting object.</summary>
        UFE_BaseSynchronization AppScriptingObject { get; }

        /// <summary>
        /// USBLibMenu reads last-used directories and socket server settings through this.
        /// </summary>
        ILibSettings LibSettings { get; }

        string ConfigFilename { get; }
        string DaqFilename { get; }

        /// <summary>Dramedor logo</summary>
        Pixbuf DramedorLogo { get; }

        AppAssemblyInfoId AppAssemblyInfo { get; }
        #endregion

        #region Methods

        System.Action<bool> AppMonitoring { get; }
        string LibAssemblyVersion(out int x_latestSvnReleased);
        #endregion
    }
}
