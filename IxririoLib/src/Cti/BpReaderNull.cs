/*
 * Stands in as a shared do-nothing BP reader while no driver is chosen: it never opens, always
 * reports closed, and ignores Close and Terminate.
 */
namespace Ixririo.Lib.Cti
{
    internal class BpReaderNull : IBpReader
    {

        internal static readonly BpReaderNull INSTANCE = new BpReaderNull();

        private BpReaderNull() { }

        public bool Open() { return false; }

        public void Close() { }

        public bool IsOpen() { return false; }

        public void Terminate() { }

    }

}
