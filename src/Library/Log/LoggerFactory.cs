using System;

namespace CatChecker.Library.Log
{
    //logger of a class
    public interface ILogger
    {
        void error(string message);
    }

    //gives each class its logger
    public static class LoggerFactory
    {
        public static ILogger getInstance(Type type)
        {
            return new StandardErrorLogger(type);
        }

        //logger that writes the messages with its class's name on standard error
        private class StandardErrorLogger : ILogger
        {
            private Type _type;

            public StandardErrorLogger(Type type)
            {
                _type = type;
            }

            public void error(string message)
            {
                Console.Error.WriteLine(_type.Name + " ERROR: " + message);
            }
        }
    }
}
