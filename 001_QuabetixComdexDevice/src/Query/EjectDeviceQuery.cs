using System;

namespace Quabetix.Comdex.Query
{
    /// <summary>
    /// Resets the device, so that it leaves update mode and can be unplugged.
    /// </summary>
    public class EjectDeviceQuery : DeviceQuery
    {
        private readonly string program;

        public EjectDeviceQuery(string program)
        {
            this.program = program;
        }

        public override void Run(Action completed)
        {
            RunProgram(program, UsbTransport + " cold_reset");
            Complete(completed);
        }
    }
}
