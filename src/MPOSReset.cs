using iPOSSlaveSimulator.Log;

namespace iPOSSlaveSimulator.Sources
{
    /// <summary>
    /// Reset finishes with the update variant of the fourth and fifth stages, not the plain one.
    /// </summary>
    class MPOSReset: TransactionFlow
    {
        public MPOSReset(MPOSRequest oRequest):base(oRequest)
        {
        }

        public override bool MakeTransaction()
        {
			bool bResult = true;
            if (!base.MakeTransaction()) bResult = false;
            if (!bResult || !FourthAndFifthStageUpdate()) bResult = false;
			
			return bResult;
        }
    }
}
