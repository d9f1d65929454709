using System;

namespace CatChecker.TestLibrary
{
    //listener for the results of one configured test
    public class TestResultListener
    {
        //the test configuration entry this listener listens to
        private TestTierConfigurationEntry _testConfiguration = null;
        public TestTierConfigurationEntry testConfiguration {
            get { return _testConfiguration; }
        }
        //code of the registering side that takes the result
        private Action<TestResult> _resultHandler = null;

        //Constructor
        public TestResultListener(TestTierConfigurationEntry testConfiguration, Action<TestResult> resultHandler)
        {
            this._testConfiguration = testConfiguration;
            this._resultHandler = resultHandler;
        }

        //method passes an arrived test result on to the registering code
        public void trigger(TestResult result)
        {
            this._resultHandler(result);
        }
    }
}
