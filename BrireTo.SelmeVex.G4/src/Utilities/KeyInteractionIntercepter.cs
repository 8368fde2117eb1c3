/*
 * Swallows one key-down and one key-up of the chosen keys, each only after it has been armed, for
 * callers that need to ignore a single keystroke.
 */
using System.Windows.Input;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public class KeyInteractionIntercepter
    {
        private readonly Key[] _keyToIntercept;
        private bool _blockDown = false;
        private bool _blockUp = false;

        public KeyInteractionIntercepter(params Key[] keyToIntercept)
        {
            _keyToIntercept = keyToIntercept;
        }

        public void BlockNextKeyDown()
        {
            _blockDown = true;
        }

        public void BlockNextKeyUp()
        {
            _blockUp = true;
        }

        /// <summary>
        /// Each flag is used up by the first matching key only. Other keys leave it armed, and if
        /// no keys were given, nothing is ever intercepted.
        /// </summary>
        public bool InterceptKeyDown(Key key)
        {
            bool res = false;
            if (_blockDown  && _keyToIntercept.Contains(key))
            {
                _blockDown = false;
                res = true;
            }
            return res;
        }

        public bool InterceptKeyUp(Key key)
        {
            bool res = false;
            if (_blockUp && _keyToIntercept.Contains(key))
            {
                _blockUp = false;
                res = true;
            }
            return res;
        }
    }

}
