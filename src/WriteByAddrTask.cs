using System.IO;
using ModuleSupport;
using RequestCode;

namespace NemesisCore
{
    /// <summary>
    ///     Write by address task.
    /// </summary>
    public class WriteByAddrTask : Task
    {
        private uint _address;
        private uint _dataLength;
        private byte _addressSize;
        private byte _lengthSize;
        private CommandErrorCode _errorCode;

        /// <summary>
        ///     Initializes a new instance of the <see cref="WriteByAddrTask" /> class.
        /// </summary>
        /// <param name="address">Address.</param>
        /// <param name="dataLength">Data length.</param>
        /// <param name="addressSize">Address size.</param>
        /// <param name="lengthSize">Length size.</param>
        /// <param name="errorCode">Error code.</param>
        /// <param name="repeatCount">Repeat count.</param>
        /// <param name="delay">Delay.</param>
        /// <param name="simId">Simulation id.</param>
        public WriteByAddrTask(uint address, uint dataLength, byte addressSize, byte lengthSize,
            CommandErrorCode errorCode, int repeatCount, uint delay, int simId) : base(delay, (uint)repeatCount,
            simId)
        {
            _address = address;
            _dataLength = dataLength;
            _addressSize = addressSize;
            _lengthSize = lengthSize;
            _errorCode = errorCode;
        }

        /// <summary>
        ///     Answers with the address and the data length, or negatively with the error code.
        /// </summary>
        protected override unsafe void RunImpl()
        {
            NativeRequest* response = (NativeRequest*)Module1.@new(44u);
            NativeRequest* finalOutput = (CommandErrorCode.CMD_NO_ERROR == _errorCode)
                ? Module1.ConstructResponse(response, _address, null, _dataLength)
                : Module1.ConstructResponse(response, 0u, null, (ErrorKind)_errorCode);
            ConnectionManager.Instance.SendResponseData(SimId, (NativeResponseData*)finalOutput);
        }

        /// <summary>
        ///     Gets or sets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public override string DisplayName =>
            $"WriteByAddrTask[{(int)_errorCode}]: {_address:X8}[{_addressSize}]|{_dataLength}[{_lengthSize}]";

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
        ///     Gets or sets the length of the data.
        /// </summary>
        /// <value>The length of the data.</value>
        public uint DataLength
        {
            get => _dataLength;
            set => _dataLength = value;
        }

        /// <summary>
        ///     Gets or sets the size of the address.
        /// </summary>
        /// <value>The size of the address.</value>
        public byte AddressSize
        {
            get => _addressSize;
            set => _addressSize = value;
        }

        /// <summary>
        ///     Gets or sets the size of the length.
        /// </summary>
        /// <value>The size of the length.</value>
        public byte LengthSize
        {
            get => _lengthSize;
            set => _lengthSize = value;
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
                // The line order is address, address size, data length, length size, error code.
                // This differs from the constructor's argument order, and _loadTaskConfig must
                // match it.
                textWriter.WriteLine(_address);
                textWriter.WriteLine((int)_addressSize);
                textWriter.WriteLine(_dataLength);
                textWriter.WriteLine((int)_lengthSize);
                textWriter.WriteLine((int)_errorCode);
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "WriteByAddrTask.cpp", 58U);
            }
        }

        /// <summary>
        ///     Load task configuration
        /// </summary>
        protected override void _loadTaskConfig(TextReader textReader)
        {
            if (null != textReader)
            {
                _address = uint.Parse(textReader.ReadLine());
                // The sizes are saved as ints and cast back to byte, so a value above 255 keeps
                // only its low 8 bits.
                _addressSize = (byte)uint.Parse(textReader.ReadLine());
                _dataLength = uint.Parse(textReader.ReadLine());
                _lengthSize = (byte)uint.Parse(textReader.ReadLine());
                _errorCode = (CommandErrorCode)int.Parse(textReader.ReadLine());
            }
            else
            {
                throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "WriteByAddrTask.cpp", 78U);
            }
        }
    }
}
