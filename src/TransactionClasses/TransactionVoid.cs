/*
 * Void flow with the same step order as purchase: base, second and third stages, then
 * FourthAndFifthStage, stopping at the first failure.
 */
namespace iPOSSlaveSimulator.Sources.TransactionClasses
{
    class TransactionVoid : TransactionNotConcreteMoney
    {
        public TransactionVoid(MPOSRequest oRequest)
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
