using System.Windows.Forms;
using System.Collections.Generic;
using CatChecker.TestLibrary;

namespace CatChecker.TestTier
{
    /// <summary>
    /// Builds the test tree from the configured entries. Entries with constraintID 0 become roots,
    /// and any other entry becomes a child of the entry whose testID equals its constraintID.
    /// </summary>
    public class TestTierBuilder
    {
        //Channel to the testTierConfiguration data
        private TestTierConfiguration _testTierConfiguration = null;
        //build Test-Tree container
        private List<TestTierConfigurationEntry> _testTierBuild = null;
        //List to hold the defenitiv testqueue for test run
        private Queue<TestTierConfigurationEntry> _testQueue = null;

        //Constructor
        public TestTierBuilder(TestTierConfiguration tc) 
        {
            _testTierConfiguration = tc;
            // The tree is built once, here. Later changes to the configuration list do not reach
            // _testTierBuild.
            this.buildTestTier();
        }

        //Method to build the Test-Tree for the upcoming test
        private void buildTestTier() 
        {
            //init new tree build container
            _testTierBuild = new List<TestTierConfigurationEntry>();

            //build tree
            if (_testTierConfiguration.configuratedTestList.Count > 0) {
                // List order decides sibling order, and so run order. A parent listed after its
                // child is taken from the configuration list, which holds the same instances that
                // later become tree nodes, so the child still ends up under that node.
                foreach (TestTierConfigurationEntry testEntry in _testTierConfiguration.configuratedTestList)
                {
                    //if its a test without constraint, it goes into the roo level
                   if (testEntry.constraintID == 0) 
                   {
                       _testTierBuild.Add(testEntry);
                   } 
                   //if its a constraint test
                   else 
                   {
                       //fetch parent test from build, or from the configuration when it is listed after its child
                       TestTierConfigurationEntry parentEntry = getItemFromBuildById(testEntry.constraintID,_testTierBuild) ?? getItemFromConfigurationListById(testEntry.constraintID);

                       //add new child
                       parentEntry.childTests.Add(testEntry);
                   }
                }
            }
        }

        ///REGISTER LISTENERS
        ///
        //methode to register a reult-event-listener
        public void registerTestResultListener(TestResultListener newListener) 
        {
            // Listeners are kept on the configuration entry. The tree nodes are the same objects,
            // so both views see them.
            this.getItemFromConfigurationListById(newListener.testConfiguration.testID).resultListeners.Add(newListener);
        }

        //Methode to trigger a test result event on a certain listener
        public void triggerTestResultListener(int testID, TestResult result) 
        {
            // Listeners run synchronously on the caller's thread, in registration order.
            foreach (TestResultListener resListen in this.getItemFromConfigurationListById(testID).resultListeners) 
            {
                resListen.trigger(result);
            }
        }

        ///SOME HELPER METHODS
        ///
        //helper method to access a configuration entry by its id
        public TestTierConfigurationEntry getItemFromConfigurationListById(int testID) 
        {
            // Linear search. With duplicate IDs the first entry in list order wins, and null is
            // returned when nothing matches.
            TestTierConfigurationEntry res = null;
            foreach (TestTierConfigurationEntry it in this._testTierConfiguration.configuratedTestList) 
            {
                if (it.testID == testID) 
                {
                    res = it;
                    break;
                }
            }
            return res;
        }
        //helper method to access a tree-build item in the test tier by its ID - 1st the top level items are iterated
        public TestTierConfigurationEntry getItemFromBuildById(int id, List<TestTierConfigurationEntry> rootList, bool childListSearch = false) 
        {   
            //result entry
            TestTierConfigurationEntry res = null;

            // Depth-first search in list order, stopping at the first match.
            foreach (TestTierConfigurationEntry it in rootList) {
                if (it.testID == id) {
                    res = it;
                } else {
                    //if list has childs - then iterating them with recursive call
                    //recursive iteration call
                    if (it.childTests.Count > 0) 
                    {
                        // A null result here means the subtree has no match, so scanning goes on
                        // with the next sibling.
                        res = getItemFromBuildById(id, it);
                    }
                }
                if (res != null)
                    break;
            }

            return res;
        }
        //helper method to access a tree-build item in the test tier by its ID - 2nd the nodes are iterrated by recursive call
        public TestTierConfigurationEntry getItemFromBuildById(int id, TestTierConfigurationEntry rootNode)
        {
            // Checks the node itself before descending into its children.
            if (rootNode.testID == id) {
                return rootNode;
            } else {
                if (rootNode.childTests.Count > 0) 
                {
                    return getItemFromBuildById(id, rootNode.childTests);
                }
            }

            return null;
        }
        //method to access the complete startup queue
        public Queue<TestTierConfigurationEntry> getTestRunQueue() 
        {
            // A new queue is made on every call. A queue returned earlier is left as it was.
            _testQueue = new Queue<TestTierConfigurationEntry>();

            //start deep iteration to enqueue all entrys dependend of order
            testQueueDeepInnerEnqueue(_testTierBuild);
            
            //return the built up queue
            return _testQueue;
        }
        //deep iteration in the test tier for building the run queue
        private void testQueueDeepInnerEnqueue(List<TestTierConfigurationEntry> rootList) 
        {
            // Pre-order walk: each entry is enqueued before its children, so a constrained test
            // runs after the test it depends on. Roots A (children B, C) and D give A, B, C, D.
            foreach (TestTierConfigurationEntry childEntry in rootList)
            {
                //enqueue the item
                _testQueue.Enqueue(childEntry);

                //Enqueue child tests of this item - recursive call
                if (childEntry.childTests.Count > 0) 
                {
                    testQueueDeepInnerEnqueue(childEntry.childTests);
                }
            }
        }
    }
}
