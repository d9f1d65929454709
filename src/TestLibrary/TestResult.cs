using System;

namespace CatChecker.TestLibrary
{
    //result of a test, sent by its test process to the test tier
    [Serializable]
    public class TestResult
    {
        //id of the test this result belongs to
        private int _testID;
        public int testID {
            get { return _testID; }
            set { _testID = value; }
        }
    }
}
