using System;

namespace Quabetix.Comdex.Query
{
    /// <summary>
    /// Has pscli read the keys named in the query file from the device into the result file.
    /// </summary>
    public class WriteDeviceInformationQuery : DeviceQuery
    {
        private readonly string program;
        private readonly string queryPath;
        private readonly string resultPath;

        public WriteDeviceInformationQuery(string program, string queryPath, string resultPath)
        {
            this.program = program;
            this.queryPath = queryPath;
            this.resultPath = resultPath;
        }

        protected string ResultPath
        {
            get { return resultPath; }
        }

        public override void Run(Action completed)
        {
            RunProgram(program, UsbTransport + " query \"" + resultPath + "\" \"" + queryPath + "\"");
            Complete(completed);
        }
    }
}
