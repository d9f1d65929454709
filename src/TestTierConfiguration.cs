/*
 * Turns the item list from an XML configuration parser into a flat list of test entries, one for
 * each item that has an "id" key, kept in file order. The constructor loads at once, so the list
 * and the initialized flag are set by the time construction returns. Each entry gets empty child
 * and listener lists here, which the tree builder and listener registration later fill through the
 * same entry objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CatChecker.Library;
using CatChecker.TestLibrary;
using CatChecker.Library.Log;

namespace CatChecker.TestTier
{
    public class TestTierConfiguration
    {
        //name for configuration file
        public const string configFile = "tests";
        //XML configuration file parser
        private XMLConfParser _conf = null;  
        //List holds all possible configurations
        private List<TestTierConfigurationEntry> _configuratedTestList = new List<TestTierConfigurationEntry>();
        /// <summary>
        /// Returns the live list rather than a copy, so any caller that adds or removes entries
        /// changes it for every other user.
        /// </summary>
        public List<TestTierConfigurationEntry> configuratedTestList {
            get { return _configuratedTestList; }
        }
        private bool _initialized = false;
        public bool initialized {
            get { return _initialized; } 
        }

        //Constructor
        public TestTierConfiguration(XMLConfParser c) 
        {
            _conf = c;
            this.loadConfiguration();
        }

        //some methods
        //method loads a given configuration
        private void loadConfiguration() 
        {
            // With a null parser nothing is loaded: the list stays empty and initialized stays
            // false.
            if (_conf != null) {

                //get configuration list from conf file
                List<Hashtable> nodeItemList = _conf.getNonvalueItemList();

                _configuratedTestList.Clear();

                foreach (Hashtable it in nodeItemList) {
                    if (it.ContainsKey("id")) {
                        TestTierConfigurationEntry entry = new TestTierConfigurationEntry();

                        // A non-numeric id makes Int32.Parse throw FormatException, which nothing
                        // here catches, so it escapes the constructor.
                        entry.testID = Int32.Parse(it["id"].ToString());
                        if (it.ContainsKey("category")) 
                        {
                            entry.category = Convert.ToString(it["category"]);
                        }
                        if (it.ContainsKey("class")) 
                        {
                            entry.testClass = Convert.ToString(it["class"]);
                        }
                        if (it.ContainsKey("label")) 
                        {
                            entry.label = Convert.ToString(it["label"]);
                        }
                        if (it.ContainsKey("constraintID")) 
                        {
                            // A blank or whitespace-only constraintID is skipped, so that entry
                            // keeps its default constraintID instead of failing to parse.
                            if (it["constraintID"].ToString().Trim().Length > 0) {
                                entry.constraintID = Int32.Parse(it["constraintID"].ToString());
                            }
                        }
                        if (it.ContainsKey("active")) 
                        {
                            // Convert.ToBoolean on a string accepts only "true" or "false" in any
                            // letter case; "1" or "yes" throws FormatException.
                            entry.active = Convert.ToBoolean(it["active"]);
                        }
                        
                        //init child test list
                        entry.childTests = new List<TestTierConfigurationEntry>();
                        //init result event listener
                        entry.resultListeners = new List<CatChecker.TestLibrary.TestResultListener>();

                        _configuratedTestList.Add(entry);
                    }
                }

                //set initialized if any test is found
                if (_configuratedTestList.Count > 0) {
                    _initialized = true;
                } else {
                    _initialized = false;
                }
            }
        }
    }
}
