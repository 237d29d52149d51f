/*
 * Answers a write-by-ID request: the stored parameter IDs are copied into a native parameter
 * array, which is pinned while a positive response or a negative one carrying the error code is
 * built, and the result is sent on the connection for this task's SimId. The configuration is
 * saved as the error code, the ID count and then one ID per line, and loading reads the same lines
 * in the same order and replaces the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ModuleSupport;
using RequestCode;

namespace NemesisCore
{
    /// <summary>
    ///     Write by ID task.
    /// </summary>
    public class WriteByIDTask : Task
    {
        /// <summary>
        /// Can be null after construction, as TaskStreamBuilder passes null; RunImpl, saving and
        /// DisplayName all read it, so it must be set or loaded first.
        /// </summary>
        private List<uint> _parameterList;
        /// <summary>
        /// CMD_NO_ERROR selects the positive response; any other value is cast to ErrorKind and
        /// sent as a negative response.
        /// </summary>
        private CommandErrorCode _errorCode;

        /// <summary>
        ///     Initializes a new instance of the <see cref="WriteByIDTask" /> class.
        /// </summary>
        /// <param name="paramList">Parameter list.</param>
        /// <param name="errorCode">Error code.</param>
        /// <param name="repeatCount">Repeat count.</param>
        /// <param name="delay">Delay.</param>
        /// <param name="simId">Simulation id.</param>
        public WriteByIDTask(List<uint> paramList, CommandErrorCode errorCode, int repeatCount, uint delay, int simId)
            : base(delay, (uint)repeatCount, simId)
        {
            _parameterList = paramList;
            _errorCode = errorCode;
        }

        /// <summary>
        ///     Answers with the parameter ids, or negatively with the error code.
        /// </summary>
        protected override unsafe void RunImpl()
        {
            NativeRequest* response = (NativeRequest*)Module1.@new(44u);
            NativeRequest* finalOutput;
            // Only Id is filled in each element; the array is contiguous so that native code can
            // read it through a single pointer.
            NativeRequest.NativeParameter[] parameters = new NativeRequest.NativeParameter[_parameterList.Count];
            for (int i = 0; i < parameters.Length; i++)
            {
                parameters[i].Id = _parameterList[i];
            }

            // Pinning keeps the garbage collector from moving the array while ConstructResponse
            // reads it; the pointer is only valid inside this block.
            fixed (NativeRequest.NativeParameter* parameterList = parameters)
            {
                // For example, with CMD_NO_ERROR and IDs {0x10, 0x20}, the positive overload is
                // called with a count of 2 and a final byte of 0.
                finalOutput = (CommandErrorCode.CMD_NO_ERROR == _errorCode)
                    ? Module1.ConstructResponse(response, (uint)parameters.Length, parameterList, (byte)0)
                    : Module1.ConstructResponse(response, (uint)parameters.Length, parameterList, (ErrorKind)_errorCode);
            }
            ConnectionManager.Instance.SendResponseData(SimId, (NativeResponseData*)finalOutput);
        }

        /// <summary>
        ///     Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public override string DisplayName =>
            $"WriteByIDTask[{(int)_errorCode}]: {GetWriteByIDList().Substring(0, Math.Max(0, GetWriteByIDList().LastIndexOf(",", StringComparison.Ordinal)))}";

        /// <summary>
        ///     Gets or sets the parameter list.
        /// </summary>
        /// <value>The parameter list.</value>
        public List<uint> ParameterList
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
                // These lines must stay in the order that _loadTaskConfig reads them: error code,
                // count, then each ID.
                textWriter.WriteLine((int)_errorCode);
                textWriter.WriteLine(_parameterList.Count);
                foreach (uint current in _parameterList)
                {
                    textWriter.WriteLine(current);
                }
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "WriteByIDTask.cpp", 67U);
            }
        }

        /// <summary>
        ///     Load task configuration
        /// </summary>
        protected override void _loadTaskConfig(TextReader textReader)
        {
            if (null != textReader)
            {
                _errorCode = (CommandErrorCode)int.Parse(textReader.ReadLine());
                int count = int.Parse(textReader.ReadLine());
                _parameterList = new List<uint>();
                // The guard is needed because a do-while runs at least once; a count of 0 or below
                // gives an empty list. With a count of 3, three lines are read.
                if (0 < count)
                {
                    var i = count;
                    do
                    {
                        // uint.Parse throws if a line is malformed, or if it is null because the
                        // stream ended early.
                        _parameterList.Add(uint.Parse(textReader.ReadLine()));
                        i--;
                    } while (i != 0U);
                }
            }
            else
            {
                throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "WriteByIDTask.cpp", 91U);
            }
        }

        private string GetWriteByIDList()
        {
            string text = "";
            foreach (var parameterId in _parameterList)
            {
                // Each ID ends with ", ", so IDs 0x10 and 0x20 give "0x00000010, 0x00000020, ";
                // DisplayName cuts at the last comma, and an empty list gives an empty string.
                text += $"0x{parameterId:X8}, ";
            }
            return text;
        }
    }
}
