/*
 * Tracks whether settings are Changed or Saved for a PC or SLM manager, together with a file name
 * and list.
 */
using BrireTo.SDK.LorvaDex.Core;
using System;

namespace BrireTo.SelmeVex.G4.Core
{
    public class PropertyState
    {
        private State _currentState;

        public event Action<PropertyState> StateChanged;
       
        public State CurrentState 
        { 
            get { return _currentState; } 
            set 
            { 
                _currentState = value;
                // StateChanged fires on every assignment of Saved, even when the state is already
                // Saved, while setting Changed raises nothing.
                if (_currentState == PropertyState.State.Saved)
                {
                    StateChanged?.Invoke(this);
                }
            }
        }

        public ManagerType Manager { get; set; }

        public string FileName { get; set; }

        public string[] FileList { get; set; }

        public PropertyState()
        {
            // This assignment runs before any handler can subscribe, so no handler sees it.
            this.CurrentState = State.Saved;
        }

        public enum State
        {
            Changed,
            Saved
        }

        public enum ManagerType
        {
            PC,
            SLM
        }
    }
}
