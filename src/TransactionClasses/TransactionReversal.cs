/*
 * Reversal flow: the base TransactionFlow steps, then FourthAndFifthStage directly, without the
 * SecondStage and ThirdStage that purchase and void run.
 */
namespace iPOSSlaveSimulator.Sources.TransactionClasses
{
    class TransactionReversal : TransactionFlow
    {
        public TransactionReversal(MPOSRequest oRequest)
            : base(oRequest)
        {

        }

        public override bool MakeTransaction()
        {
            bool bRes = true;

            if (!base.MakeTransaction())
                bRes = false;

            if (!bRes || !FourthAndFifthStage())
                bRes = false;

            return bRes;
        }
    }
}
