/*
 * Plain data holder that pairs an integer status with an array of RwWork entries.
 */
namespace Ixririo.Lib.Rwork
{
	public class ResultSelectWork
	{
		public int status;
		
		public RwWork[] list;
	}
}
