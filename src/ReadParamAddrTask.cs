using System.IO;
using ModuleSupport;
using RequestCode;

namespace NemesisCore
{
    /// <summary>
    ///     Read parameter address task.
    /// </summary>
    public class ReadParamAddrTask : Task
    {
        private uint _address;
        private CommandErrorCode _errorCode;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ReadParamAddrTask" /> class.
        /// </summary>
        /// <param name="address">Address.</param>
        /// <param name="errorCode">Error code.</param>
        /// <param name="repeatCount">Repeat count.</param>
        /// <param name="delay">Delay.</param>
        /// <param name="simId">Simulation id.</param>
        public ReadParamAddrTask(uint address, CommandErrorCode errorCode, int repeatCount, uint delay, int simId) :
            base(delay, (uint)repeatCount, simId)
        {
            _address = address;
            _errorCode = errorCode;
        }

        /// <summary>
        ///     Answers with the address, or negatively with the error code.
        /// </summary>
        protected override unsafe void RunImpl()
        {
            NativeRequest* response = (NativeRequest*)Module1.@new(44u);
            NativeRequest* finalOutput = (CommandErrorCode.CMD_NO_ERROR == _errorCode)
                ? Module1.ConstructResponse(response, _address, null, 0u)
                : Module1.ConstructResponse(response, 0u, null, (ErrorKind)_errorCode);
            ConnectionManager.Instance.SendResponseData(SimId, (NativeResponseData*)finalOutput);
        }

        /// <summary>
        ///     Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public override string DisplayName =>
            $"ReadParamAddrTask[{(int)_errorCode}]: {_address:X8}";

        /// <summary>
        ///     Gets or sets the address.
        /// </summary>
        /// <value>The address.</value>
        public uint Address
        {
            get => _address;
            set => _address = value;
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
                // The address is written as decimal before the error code. _loadTaskConfig depends
                // on this order.
                textWriter.WriteLine(_address);
                textWriter.WriteLine((int)_errorCode);
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadParamAddrTask.cpp", 50U);
            }
        }

        /// <summary>
        ///     Load task configuration
        /// </summary>
        protected override void _loadTaskConfig(TextReader textReader)
        {
            if (null != textReader)
            {
                // This reads the address and then the error code, mirroring _saveTaskConfig. Any
                // other order would swap the two fields.
                _address = uint.Parse(textReader.ReadLine());
                _errorCode = (CommandErrorCode)int.Parse(textReader.ReadLine());
            }
            else
            {
                throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadParamAddrTask.cpp", 67U);
            }
        }
    }
}
