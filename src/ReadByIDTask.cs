using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using ModuleSupport;
using RequestCode;

namespace NemesisCore
{
    /// <summary>
    ///     Read by ID task.
    /// </summary>
    public class ReadByIDTask : Task
    {
        /// <summary>
        /// Each entry pairs a parameter ID with the value given in the reply. The list is also the
        /// lock object used when values are updated.
        /// </summary>
        private List<ParameterData_t> _parameterList;
        private CommandErrorCode _errorCode;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ReadByIDTask" /> class.
        /// </summary>
        /// <param name="paramList">Parameter list.</param>
        /// <param name="errorCode">Error code.</param>
        /// <param name="repeatCount">Repeat count.</param>
        /// <param name="delay">Delay.</param>
        /// <param name="simId">Simulation id.</param>
        public ReadByIDTask(List<ParameterData_t> paramList, CommandErrorCode errorCode, int repeatCount, uint delay,
            int simId) : base(delay, (uint)repeatCount, simId)
        {
            _parameterList = paramList;
            _errorCode = errorCode;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ReadByIDTask" /> class.
        /// </summary>
        /// <param name="paramList">Parameter list.</param>
        /// <param name="repeatCount">Repeat count.</param>
        /// <param name="delay">Delay.</param>
        /// <param name="simId">Simulation id.</param>
        public ReadByIDTask(List<ParameterData_t> paramList, int repeatCount, uint delay, int simId) : base(delay,
            (uint)repeatCount, simId)
        {
            _parameterList = paramList;
            _errorCode = CommandErrorCode.CMD_NO_ERROR;
        }

        /// <summary>
        ///     Answers with each parameter id and its value, or negatively with the error code.
        /// </summary>
        protected override unsafe void RunImpl()
        {
            NativeRequest* response = (NativeRequest*)Module1.@new(44u);
            NativeRequest* finalOutput;

            // The values are read under the list's lock, since UpdateConfiguration changes them.
            Monitor.Enter(_parameterList);
            NativeRequest.NativeParameter[] parameters = new NativeRequest.NativeParameter[_parameterList.Count];
            IntPtr[] values = new IntPtr[_parameterList.Count];
            for (int i = 0; i < parameters.Length; i++)
            {
                parameters[i].Id = _parameterList[i].paramID;
                values[i] = Marshal.StringToHGlobalAnsi(_parameterList[i].value);
            }
            Monitor.Exit(_parameterList);

            fixed (NativeRequest.NativeParameter* parameterList = parameters)
            fixed (IntPtr* valueList = values)
            {
                finalOutput = (CommandErrorCode.CMD_NO_ERROR == _errorCode)
                    ? Module1.ConstructResponse(response, (uint)parameters.Length, parameterList, (sbyte**)valueList)
                    : Module1.ConstructResponse(response, (uint)parameters.Length, parameterList, (ErrorKind)_errorCode);
            }
            foreach (IntPtr value in values)
            {
                Marshal.FreeHGlobal(value);
            }
            ConnectionManager.Instance.SendResponseData(SimId, (NativeResponseData*)finalOutput);
        }

        /// <summary>
        ///     Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public override string DisplayName =>
            $"ReadByIDTask[{(int)_errorCode}]: {GetReadByIDList().Substring(0, Math.Max(0, GetReadByIDList().LastIndexOf(",", StringComparison.Ordinal)))}";

        /// <summary>
        ///     Gets or sets the parameter list.
        /// </summary>
        /// <value>The parameter list.</value>
        public List<ParameterData_t> ParameterList
        {
            get => _parameterList;
            set => _parameterList = value;
        }

        /// <summary>
        ///     Gets or sets the error code.
        /// </summary>
        /// <value>The error code.</value>
        public CommandErrorCode ErrorCode
        {
            get => _errorCode;
            set => _errorCode = value;
        }

        /// <summary>
        ///     Save task configuration
        /// </summary>
        protected override void _saveTaskConfig(TextWriter textWriter)
        {
            if (null != textWriter)
            {
                // The order is error code, entry count, then an ID line and a value line per
                // entry. _loadTaskConfig reads in exactly this order.
                textWriter.WriteLine((int)_errorCode);
                textWriter.WriteLine(_parameterList.Count);
                foreach (ParameterData_t current in _parameterList)
                {
                    textWriter.WriteLine(current.paramID);
                    textWriter.WriteLine(current.value);
                }
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadByIDTask.cpp", 172U);
            }
        }

        /// <summary>
        ///     Load task configuration
        /// </summary>
        protected override void _loadTaskConfig(TextReader textReader)
        {
            if (null != textReader)
            {
                // This must read the fields in the same order _saveTaskConfig writes them. A
                // missing or non-numeric line makes Parse throw partway through loading.
                _errorCode = (CommandErrorCode)int.Parse(textReader.ReadLine());
                int count = int.Parse(textReader.ReadLine());
                // The list is always replaced, so a count of zero or less leaves an empty list
                // rather than the old entries.
                _parameterList = new List<ParameterData_t>();
                if (0 < count)
                {
                    var i = count;
                    do
                    {
                        ParameterData_t item = new ParameterData_t();
                        item.paramID = uint.Parse(textReader.ReadLine());
                        // The value is kept as the raw line text and is not parsed.
                        item.value = textReader.ReadLine();
                        _parameterList.Add(item);
                        i--;
                    } while (i != 0U);
                }
            }
            else
            {
                throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadByIDTask.cpp", 197U);
            }
        }

        /// <summary>
        ///     Updates a value of a parameter in the readByIDTask
        /// </summary>
        /// <param name="Id">The parameter Id to be updated</param>
        /// <param name="value">The new value for this parameter</param>
        protected override void _updateTaskConfig(uint Id, string value)
        {
            if (null != value)
            {
                // The lock is held while entries are changed in place, so other users that lock
                // the same list never see a partial update.
                Monitor.Enter(_parameterList);
                foreach (ParameterData_t current in _parameterList)
                {
                    // Values change only while the error code is CMD_NO_ERROR. Every entry with a
                    // matching ID is updated, including duplicates.
                    if (current.paramID == Id && _errorCode == CommandErrorCode.CMD_NO_ERROR)
                    {
                        current.value = value;
                    }
                }

                Monitor.Exit(_parameterList);
            }
            else
            {
                throw new NemesisException("Bad pointer", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadByIDTask.cpp", 64U);
            }
        }

        /// <summary>
        /// Builds the list as "0xID[value], " per entry, e.g. ID 26 with value "5" gives
        /// "0x0000001A[5], ". DisplayName cuts the text at the last comma to drop the trailing
        /// separator.
        /// </summary>
        private string GetReadByIDList()
        {
            string text = "";
            foreach (var parameter in _parameterList)
            {
                text += $"0x{parameter.paramID:X8}[{parameter.value}], ";
            }
            return text;
        }
        /// <summary>
        ///     A CCSDS Parameter Data type.
        /// </summary>
        public class ParameterData_t
        {
            /// <summary>
            ///     The parameter Id.
            /// </summary>
            public uint paramID;

            /// <summary>
            ///     The value.
            /// </summary>
            public string value;
        }
    }
}
