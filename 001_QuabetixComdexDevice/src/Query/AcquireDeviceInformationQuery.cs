using System;
using System.IO;

namespace Quabetix.Comdex.Query
{
    /// <summary>
    /// Reads the result file's lines into Log; none when the file is missing.
    /// </summary>
    public class AcquireDeviceInformationQuery : DeviceQuery
    {
        private readonly string resultPath;

        public AcquireDeviceInformationQuery(string resultPath)
        {
            this.resultPath = resultPath;
        }

        public override void Run(Action completed)
        {
            if (File.Exists(resultPath))
                Log.AddRange(File.ReadAllLines(resultPath));

            Complete(completed);
        }
    }
}
