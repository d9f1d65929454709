/*
 * writes small test lists and checks how TestTierConfiguration turns elements into entries and how
 * TestTierBuilder links and orders them.
 */
using System.Collections.Generic;
using CatChecker.TestLibrary;
using Xunit;

namespace CatChecker.TestTier.Tests
{
    public class TestTierConfigurationTests
    {
        [Fact]
        public void readsEachTestElementWithAnId()
        {
            // of these elements only two are expected as entries: the test without id is left out,
            // the description has a text value so the parser drops it, and the test nested in
            // group is still found since the parser takes elements at any depth.
            TestTierConfiguration configuration = TestTierHelper.configure("configurationtests",
                "<test id='1' category='Connection' class='LoginTest' label='Login' constraintID='' active='true' />" +
                "<test category='Connection' label='No id' active='true' />" +
                "<description id='9'>a text value makes no test</description>" +
                "<group><test id='2' category='Reports' class='ReportTest' label='Report' constraintID='1' active='false' /></group>");

            Assert.True(configuration.initialized);
            Assert.Equal(2, configuration.configuratedTestList.Count);
            TestTierConfigurationEntry login = configuration.configuratedTestList[0];
            // the empty constraintID is expected to read as 0, which means the test waits for no
            // test.
            Assert.Equal(new object[] { 1, "Connection", "LoginTest", "Login", 0, true },
                new object[] { login.testID, login.category, login.testClass, login.label, login.constraintID, login.active });
            TestTierConfigurationEntry report = configuration.configuratedTestList[1];
            Assert.Equal(new object[] { 2, "Reports", "ReportTest", "Report", 1, false },
                new object[] { report.testID, report.category, report.testClass, report.label, report.constraintID, report.active });
        }

        [Fact]
        public void aListWithoutTestsIsNotInitialized()
        {
            Assert.False(TestTierHelper.configure("emptyconfigurationtests", "<test label='No id' />").initialized);
        }

        [Fact]
        public void runQueuePutsEachTestBeforeTheTestsWaitingForIt()
        {
            // the chain is 1 before 2 before 3, with 4 alone, and 3 is listed before the 2 it
            // waits for.
            TestTierConfiguration configuration = TestTierHelper.configure("buildertests",
                "<test id='1' active='true' /><test id='4' active='true' />" +
                "<test id='3' constraintID='2' active='true' /><test id='2' constraintID='1' active='true' />");
            TestTierBuilder builder = new TestTierBuilder(configuration);

            // 3 hangs under 2, which hangs under 1; Same checks it is the very entry the builder
            // gives by id.
            Assert.Same(builder.getItemFromConfigurationListById(3), builder.getItemFromConfigurationListById(1).childTests[0].childTests[0]);
            List<int> queue = new List<TestTierConfigurationEntry>(builder.getTestRunQueue()).ConvertAll(entry => entry.testID);
            // 1, 2 and 3 keep their chain and 4 follows.
            Assert.Equal(new[] { 1, 2, 3, 4 }, queue);
        }
    }
}
