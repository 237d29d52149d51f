using System;
using System.IO;
using ModuleSupport;
using RequestCode;

namespace NemesisCore
{
    /// <summary>
    ///     Service task.
    /// </summary>
    public class ServiceTask : Task
    {
        private byte[] _serviceIds;

        private byte[] _responses;

        private CommandResponseType _responseType;

        private CommandErrorCode _errorCode;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ServiceTask" /> class.
        /// </summary>
        /// <param name="serviceIDArray">Service ID array.</param>
        /// <param name="responseArray">Response array.</param>
        /// <param name="cmdRespType">Cmd response type.</param>
        /// <param name="repeatCount">Repeat count.</param>
        /// <param name="delay">Delay.</param>
        /// <param name="simId">Simulation id.</param>
        public ServiceTask(byte[] serviceIDArray, byte[] responseArray, CommandResponseType cmdRespType,
            int repeatCount, uint delay, int simId) : base(delay, (uint)repeatCount, simId)
        {
            _serviceIds = serviceIDArray;
            _responses = responseArray;
            _responseType = cmdRespType;
        }

        /// <summary>
        ///     Answers with the response type, the service ids and the response bytes; a NACK
        ///     carries the error code.
        /// </summary>
        protected override unsafe void RunImpl()
        {
            NativeRequest* response = (NativeRequest*)Module1.@new(44u);
            ErrorKind nrc = (CommandResponseType.CMD_RESP_NACK == _responseType) ? (ErrorKind)_errorCode : 0;
            fixed (byte* serviceIds = _serviceIds, responses = _responses)
            {
                response = Module1.ConstructResponse(response, (byte)_responseType, serviceIds, (uint)_serviceIds.Length, responses, (uint)_responses.Length, nrc);
            }
            ConnectionManager.Instance.SendResponseData(SimId, (NativeResponseData*)response);
        }

        /// <summary>
        ///     Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public override string DisplayName
        {
            get
            {
                string serviceText = "";
                foreach (byte serviceId in _serviceIds)
                {
                    serviceText += $"{serviceId:X2} ";
                }

                string responseText = "";
                foreach (byte response in _responses)
                {
                    responseText += $"{response:X2} ";
                }

                return $"ServiceTask[{(int)_responseType}]: {serviceText}[{responseText}]";
            }
        }

        /// <summary>
        ///     Gets or sets the service I.
        /// </summary>
        /// <value>The service I.</value>
        public byte[] ServiceIDArray
        {
            get => _serviceIds;
            set => _serviceIds = value;
        }

        /// <summary>
        ///     Gets or sets the response array.
        /// </summary>
        /// <value>The response array.</value>
        public byte[] ResponseArray
        {
            get => _responses;
            set => _responses = value;
        }

        /// <summary>
        ///     Gets or sets the type of the cmd response.
        /// </summary>
        /// <value>The type of the cmd response.</value>
        public CommandResponseType CmdResponseType
        {
            get => _responseType;
            set => _responseType = value;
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
        ///     Save task configuration.
        /// </summary>
        protected override void _saveTaskConfig(TextWriter textWriter)
        {
            if (null != textWriter)
            {
                // The layout is response type, service count, comma-joined service bytes, response
                // count, then comma-joined response bytes. For example, {0x10, 0x03} is written as
                // "2" and then "16,3".
                int serviceCount = _serviceIds.Length;
                int responseCount = _responses.Length;
                textWriter.WriteLine((int)_responseType);
                textWriter.WriteLine(serviceCount);
                textWriter.WriteLine(string.Join(",", _serviceIds));
                textWriter.WriteLine(responseCount);
                textWriter.WriteLine(string.Join(",", _responses));
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ServiceTask.cpp", 130U);
            }
        }

        /// <summary>
        ///     Load task configuration.
        /// </summary>
        protected override void _loadTaskConfig(TextReader textReader)
        {
            if (null != textReader)
            {
                // This must read the lines in the order _saveTaskConfig writes them.
                _responseType = (CommandResponseType)int.Parse(textReader.ReadLine());
                int serviceCount = int.Parse(textReader.ReadLine());
                // An empty array is saved as an empty line. Split then yields one empty item,
                // which the count of 0 keeps from being parsed.
                string[] serviceItems = textReader.ReadLine().Split(',');
                _serviceIds = new byte[serviceCount];
                int responseCount = int.Parse(textReader.ReadLine());
                string[] responseItems = textReader.ReadLine().Split(',');
                _responses = new byte[responseCount];
                for (int i = 0; i < serviceCount; i++)
                {
                    // Each item is parsed as uint and cast to byte, so a value above 255 keeps
                    // only its low 8 bits, e.g. 300 becomes 44.
                    _serviceIds[i] = (byte)uint.Parse(serviceItems[i]);
                }

                for (int i = 0; i < responseCount; i++)
                {
                    _responses[i] = (byte)uint.Parse(responseItems[i]);
                }
            }
            else
            {
                throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ServiceTask.cpp", 164U);
            }
        }
    }
}
