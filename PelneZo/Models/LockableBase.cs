using System;
using System.Collections.Generic;


namespace PelneZo.Models
{
    // Debug info is turned on if true is passed as the debug argument to the LockableBase() constructor
    public abstract class LockableBase : Base, ILockable
    {
        // All instances created with debug info turned on
        private static LinkedList<LockableBase> _list = new LinkedList<LockableBase>();


        /// <summary>
        /// When debug is false nothing is recorded, and the name is not stored either.
        /// </summary>
        public LockableBase(string name, bool debug)
        {
            // Do linked list stuff only if debug is set, which is used as a switch to enable AddRef and Release debug stuff
            if (debug == false)
                return;

            // Debug instances go into one static list, so every add is made under its lock.
            lock (_list)
            {
                _list.AddFirst(this);
            }

            // DebugEnabled checks the name, not the flag, so debug true with a null name allocates
            // the arrays but records nothing.
            _name = name;
            _addRefs = new string[_addRefMax];
            _releases = new string[_releaseMax];
        }


        // This is a overridden by derived class to hook up a specific free function to be called when the count goes to 0
        protected abstract void Released_();


        // Used by AddRef() and Release() to control debug mode
        private bool DebugEnabled => _name != null;


        // Standard incriment, also convenient for debugging
        public int AddRef([System.Runtime.CompilerServices.CallerMemberName]string site = "")
        {
            int count;

            if (DebugEnabled)
            {
                var debugInfo = site + "\n" + Environment.StackTrace;

                // History arrays double when full: 2, then 4, then 8 entries.
                lock (this)
                {
                    if (_addRefCurrent >= _addRefMax)
                    {
                        _addRefMax = _addRefMax * 2;
                        Array.Resize(ref _addRefs, _addRefMax);
                    }

                    _addRefs[_addRefCurrent++] = debugInfo;
                }
            }

            // The count changes only under the instance lock.
            lock (this)
            {
                count = ++_count;
            }
            return count;
        }


        // Standard decrement. Returns the current _count (just like AddRef() does) but this value should not be referenced after calling Release()
        public int Release([System.Runtime.CompilerServices.CallerMemberName]string site = "")
        {
            int count;

            if (DebugEnabled)
            {
                var debugInfo = site + "\t" + Environment.StackTrace;

                lock (this)
                {
                    if (_releaseCurrent >= _releaseMax)
                    {
                        _releaseMax = _releaseMax * 2;
                        Array.Resize(ref _releases, _releaseMax);
                    }

                    _releases[_releaseCurrent++] = debugInfo;
                }
            }

            lock (this)
            {
                count = --_count;

                // Only the step to zero releases. The -1 set below takes a later Release to -2, so
                // Released_ never fires a second time.
                if (count == 0)
                {
                    // Flag this for ease of use in debugging in a Watch
                    _count = -1;

                    // Runs inside the lock, where the count already reads -1.
                    Released_();
                }
            }
            return count;
        }

        public string[] DbgAddRefs => _addRefs;
        public string[] DbgReleases => _releases;
        public static LinkedList<LockableBase> DbgList => _list;
        public string DbgName => _name;
        public int DbgCount => _count;

        private int _addRefMax = 2;
        private int _addRefCurrent = 0;
        private int _releaseMax = 2;
        private int _releaseCurrent = 0;
        private string[] _addRefs;
        private string[] _releases;
        public string _name = null;
        protected int _count = 0;
    }
}
