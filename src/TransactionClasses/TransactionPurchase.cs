/*
 * Purchase flow: the inherited base, second and third stages, then FourthAndFifthStage, which is
 * skipped once an earlier step fails.
 */
namespace iPOSSlaveSimulator.Sources.TransactionClasses
{
    class TransactionPurchase : TransactionNotConcreteMoney
    {
        public TransactionPurchase(MPOSRequest oRequest)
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
