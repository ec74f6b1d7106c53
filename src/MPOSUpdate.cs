/*
 * Update flow that runs the shared TransactionFlow steps, then FourthAndFifthStageUpdate, and
 * returns true only if both succeed.
 */
using iPOSSlaveSimulator.Sources.TransactionClasses;

namespace iPOSSlaveSimulator.Sources
{
    class MPOSUpdate : TransactionFlow
    {
        public MPOSUpdate(MPOSRequest oRequest)
            : base(oRequest)
        {

        }
        public override bool MakeTransaction()
        {
            bool bRes = true;

            if (!base.MakeTransaction())
                bRes = false;

            // The || short-circuits, so the update stage is skipped once the base flow has failed.
            if (!bRes || !FourthAndFifthStageUpdate())
                bRes = false;

            return bRes;
        }
    }
}
