namespace BabyMind.Lib
{
    /// <summary>
    /// Scripting object of the application, holding its board link.
    /// </summary>
    public class LibScripting : UFE_PritaRel.Scripting.UFE_BaseSynchronization
    {
        public LibScripting(LibBoardLink x_link)
        {
            LibBoardLink = x_link;
        }

        public LibBoardLink LibBoardLink { get; set; }
    }
}
