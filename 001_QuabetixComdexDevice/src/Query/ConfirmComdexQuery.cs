using System;

namespace Quabetix.Comdex.Query
{
    /// <summary>
    /// Queries the connected device into the result file, which the caller checks for a COM-DEX.
    /// </summary>
    public class ConfirmComdexQuery : WriteDeviceInformationQuery
    {
        public ConfirmComdexQuery(string program, string queryPath, string resultPath)
            : base(program, queryPath, resultPath)
        {
        }

        public override void Run(Action completed)
        {
            // An earlier answer is deleted first, so that only this device's answer is read.
            DeleteFile(ResultPath);
            base.Run(completed);
        }
    }
}
