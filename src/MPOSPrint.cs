/*
 * Sends the request given at construction with the first stage only, so the result is that stage's
 * outcome.
 */
using iPOSSlaveSimulator.Log;

namespace iPOSSlaveSimulator.Sources
{
    class MPOSPrint: TransactionFlow
    {
        public MPOSPrint(MPOSRequest oRequest):base(oRequest)
        {
        }
        public override bool MakeTransaction()
        {
            bool bResult = true;

            if (!base.MakeTransaction()) bResult = false;

            return bResult;
        }
    }
}
