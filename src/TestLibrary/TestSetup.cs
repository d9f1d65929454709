using System;

namespace CatChecker.TestLibrary
{
    //setup of a test run, handed to every test process on HELLO
    [Serializable]
    public class TestSetup
    {
    }
}
