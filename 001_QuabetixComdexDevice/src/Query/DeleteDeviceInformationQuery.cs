using System;

namespace Quabetix.Comdex.Query
{
    /// <summary>
    /// Deletes an earlier result file, when there is one.
    /// </summary>
    public class DeleteDeviceInformationQuery : DeviceQuery
    {
        private readonly string resultPath;

        public DeleteDeviceInformationQuery(string resultPath)
        {
            this.resultPath = resultPath;
        }

        public override void Run(Action completed)
        {
            DeleteFile(resultPath);
            Complete(completed);
        }
    }
}
