/*
 * Runs the base TransactionFlow steps, then SecondStage, then ThirdStage; each step runs only if
 * every earlier one succeeded, and true means all of them succeeded.
 */
namespace iPOSSlaveSimulator.Sources.TransactionClasses
{
    class TransactionNotConcreteMoney : TransactionFlow
    {
        public TransactionNotConcreteMoney(MPOSRequest oRequest)
            : base(oRequest)
        {

        }

        public override bool MakeTransaction()
        {
            bool bRes = true;

            if (!base.MakeTransaction())
                bRes = false;
            
             if (!bRes || !SecondStage())                     
                bRes = false;

             if (!bRes || !ThirdStage())            
                bRes = false;

            return bRes;
        }
    }
}
