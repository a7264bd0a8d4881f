/*
 * Base memory layout; Increment and MsbFirst are settable only by derived classes.
 */
namespace PritaRel.Config
{
	public abstract class BaseMemoryLayout
	{
		public int Increment { get; protected set; }

		public bool MsbFirst { get; protected set; }
	}
}
