/*
 * Wraps a failure raised while invoking a PowerShell script, keeping the original as the inner
 * exception.
 */
using evtarix.lorvovia.commonsetup.Localization;
using System;

namespace evtarix.lorvovia.commonsetup.Exceptions
{
    [Serializable]
    public class PSScriptException : ApplicationException
    {
        public PSScriptException(Exception innerException) : base(Errors.PSScriptException, innerException) { }
    }
}
