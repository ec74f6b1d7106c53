/*
 * Runs the request given at construction through the first stage and, only if that succeeds,
 * through the combined fourth and fifth stages.
 */
using iPOSSlaveSimulator.Log;

namespace iPOSSlaveSimulator.Sources
{
    class MPOSActivate: TransactionFlow
    {
        public MPOSActivate(MPOSRequest oRequest):base(oRequest)
        {
        }

        public override bool MakeTransaction()
        {
            bool bResult = true;

            if (!base.MakeTransaction()) bResult = false;
            if (!bResult || !FourthAndFifthStage()) bResult = false;

            return bResult;
        }
    }
}
