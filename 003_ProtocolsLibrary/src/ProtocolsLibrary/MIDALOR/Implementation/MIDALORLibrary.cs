/*
 * Creates one CRCOperations instance and passes it to the MIDALOROperations that is exposed as
 * Operations, which is set only at construction.
 */
using CRCLibrary;
namespace ProtocolsLibrary.MIDALOR.Implementation
{
    public class MIDALORLibrary
    {
        private readonly CRCOperations _CRCOperationsLibrary;
        public MIDALOROperations Operations { get; }
        public MIDALORLibrary()
        {
            _CRCOperationsLibrary = new CRCOperations();
            Operations = new(_CRCOperationsLibrary);
        }
    }
}
