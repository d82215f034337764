/*
 * Represents a CAO command object for the ECHONET Lite provider; the controller's CreateCommand
 * returns a new instance for any name and option. Initialization and both disposal hooks do
 * nothing, so an instance holds no state and owns no resources. Every command property and method
 * throws NotImplementedException, so callers get an error on first use.
 */
using System;
using ORiN2.CAO.Provider;
using ORiN2.CAO.Provider.Utility;
using ORiN2.ManagedCaoProvBase;
using System.Runtime.InteropServices;

namespace CaoProv.EchonetLite
{
    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvCommand : CaoManagedProvCommandBase
    {
        #region override method

        /// <summary>
        /// Ignores the name, option and parent, so nothing here can fail and nothing needs
        /// releasing later.
        /// </summary>
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
        }

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        #endregion

        #region override property

        /// <summary>
        /// Attribute, Help, State and every accessor of ID, Parameters and Timeout throw, so
        /// callers must not rely on reading or setting any of them.
        /// </summary>
        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        /// <summary>
        /// Cancel and Execute throw as well, so a command created here cannot be run or stopped.
        /// </summary>
        public override void Cancel()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object Execute(int lOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override string Help
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object ID
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }

        public override object Parameters
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }

        public override int State
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override int Timeout
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        } 

        #endregion
    }
}
