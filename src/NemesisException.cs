/*
 * Exception type for the Nemesis core. It carries an error code, an error type, and the file name
 * and line number given by the thrower, and it logs itself as soon as it is built.
 */
using System;
using ModuleSupport;

namespace NemesisCore
{
    public class NemesisException : ApplicationException
    {
        string fileName_;
        uint lineNumber_;
        NemesisExceptionCode_t excCode_;
        NemesisErrorType_t errorType_;

        public NemesisException(string msg, NemesisExceptionCode_t excCode, NemesisErrorType_t errorType, string fileName, uint lineNumber) : base(msg)
        {
            fileName_ = fileName;
            lineNumber_ = lineNumber;
            excCode_ = excCode;
            errorType_ = errorType;
            // Logged from the constructor, so an exception is recorded even if it is created and
            // never thrown.
            string logMsg = string.Format("Error at FILE: {0} LINE: {1} : {2}", fileName, lineNumber, msg);
            NemesisPCLTraceMessage.UpdateLog("Nemesis Exception", logMsg);
        }
        public NemesisExceptionCode_t getExceptionCode()
        {
            return excCode_;
        }
        public NemesisErrorType_t getErrorType()
        {
            return errorType_;
        }
        public string getFileName()
        {
            return fileName_;
        }
        public uint getLineNumber()
        {
            return lineNumber_;
        }
    } // class NemesisException
} // namespace NemesisCore
