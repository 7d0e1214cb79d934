/*
 * Contract for exporting a list of protocols, configured through string settings.
 */
using System.Collections.Generic;

namespace IExport
{
    public interface ICbExportInterface
    {
        void ExportProtocol(List<CbExportProtocolModel> pList,Dictionary<string, string> settings);
    }
}
