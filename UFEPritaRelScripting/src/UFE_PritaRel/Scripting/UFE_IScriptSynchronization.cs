/*
 * Extends the generic synchronization contract with GuiCall overloads that take a delegate to
 * invoke.
 */
using System;

namespace UFE_PritaRel.Scripting
{
    //Base UFE_Script functions
    public interface UFE_IScriptSynchronization : UFE_IGenericSynchronization
    {
        void GuiCall( Action x_functionToInvoke );
        /// <summary>
        /// This overload returns the delegate's TResult value to the caller.
        /// </summary>
        TResult GuiCall<TResult>( Func<TResult> x_functionToInvoke );
    }
}
