using System;
using System.Collections.Generic;

namespace CatChecker.TestLibrary
{
    //configuration of one test, a node in the test tier
    [Serializable]
    public class TestTierConfigurationEntry : ICloneable
    {
        private int _testID;
        public int testID {
            get { return _testID; }
            set { _testID = value; }
        }
        private string _category;
        public string category {
            get { return _category; }
            set { _category = value; }
        }
        private string _testClass;
        public string testClass {
            get { return _testClass; }
            set { _testClass = value; }
        }
        private string _label;
        public string label {
            get { return _label; }
            set { _label = value; }
        }
        //id of the test this test waits for - 0: waits for no test
        private int _constraintID;
        public int constraintID {
            get { return _constraintID; }
            set { _constraintID = value; }
        }
        private bool _active;
        public bool active {
            get { return _active; }
            set { _active = value; }
        }
        //tests that wait for this test
        private List<TestTierConfigurationEntry> _childTests;
        public List<TestTierConfigurationEntry> childTests {
            get { return _childTests; }
            set { _childTests = value; }
        }
        //listeners for the results of this test - they stay on the side that registered them
        [NonSerialized]
        private List<TestResultListener> _resultListeners;
        public List<TestResultListener> resultListeners {
            get { return _resultListeners; }
            set { _resultListeners = value; }
        }

        //a copy to be sent to a test process - the child tests are copied too, the listeners stay behind
        public object Clone()
        {
            TestTierConfigurationEntry clone = (TestTierConfigurationEntry)this.MemberwiseClone();
            clone._childTests = _childTests.ConvertAll(child => (TestTierConfigurationEntry)child.Clone());
            clone._resultListeners = new List<TestResultListener>();
            return clone;
        }
    }
}
