using System;


//  Exception raised when an import is canceled.
namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Thrown to abort an import when it is canceled.
    /// </summary>
    public class IwCanceledImportException : Exception
    {
        public IwCanceledImportException()
            : base()
        {

        }
    }
}
