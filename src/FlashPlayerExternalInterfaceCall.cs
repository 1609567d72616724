using System;
using System.Collections;

namespace DeviceRendering
{
    /// <summary>
    /// A function call from the Flash movie: the function's name and its decoded arguments.
    /// </summary>
    public class FlashPlayerExternalInterfaceCall
    {
        private string _functionName;
        private ArrayList _arguments = new ArrayList();

        public string FunctionName
        {
            get { return _functionName; }
        }

        public ArrayList Arguments
        {
            get { return _arguments; }
        }

        public FlashPlayerExternalInterfaceCall(string functionName)
        {
            _functionName = functionName;
        }

        /// <summary>
        /// The call as it reads in code, e.g. AddScreen(4097, False, 1); a null argument reads null.
        /// </summary>
        public override string ToString()
        {
            string[] arguments = new string[_arguments.Count];
            for (int i = 0; i < _arguments.Count; i++)
            {
                arguments[i] = _arguments[i] == null ? "null" : _arguments[i].ToString();
            }
            return _functionName + "(" + String.Join(", ", arguments) + ")";
        }
    }
}
