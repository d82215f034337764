/*
 * Provides the CAO task object the controller creates for any name. FinalInitialize throws
 * NotImplementedException, as do every task property and operation and the variable name list;
 * only the empty disposal hooks and CreateVariable complete normally.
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
    public class CaoManagedProvTask : CaoManagedProvTaskBase
    {
        #region 初期化メソッド

        /// <summary>
        /// Throws for any name, option or parent, so task initialization always fails.
        /// </summary>
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        #endregion
        #region プロパティ

        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        /// <summary>
        /// Delete throws without using the option.
        /// </summary>
        public override void Delete(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override object FinalExecute(string bstrCommand, object vntParam)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// FileName, Help, Attribute and ID throw rather than returning values.
        /// </summary>
        public override string FileName
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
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

        /// <summary>
        /// Start and Stop throw for any mode and option, so a task cannot be started or stopped.
        /// </summary>
        public override void Start(int lMode, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Stop(int lMode, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }


        #endregion

        #region メソッド
        /// <summary>
        /// Throws for any option.
        /// </summary>
        public override object get_VariableNames(string bstrOption)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns a new variable for any name and option.
        /// </summary>
        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }
        #endregion
    }
}
