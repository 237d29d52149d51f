using System.IO;
using System.Runtime.InteropServices;
using ModuleSupport;

namespace NemesisCore
{
    /// <summary>
    ///     Read parameter address event.
    /// </summary>
    public class ReadParamAddrEvent : Event
    {
        private uint _paramId;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ReadParamAddrEvent" /> class.
        /// </summary>
        /// <param name="dm">Dm.</param>
        /// <param name="paramId">Parameter identifier.</param>
        public ReadParamAddrEvent(DataManager dm, uint paramId) : base(dm)
        {
            _paramId = paramId;
        }

        /// <summary>
        ///     Gets or sets the parameter identifier.
        /// </summary>
        /// <value>The parameter identifier.</value>
        public uint ParamId
        {
            get => _paramId;
            set => _paramId = value;
        }

        /// <summary>
        ///     Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public override string DisplayName =>
            $"ReadParamAddrEvent:{_paramId:X8}";

        /// <summary>
        ///     Save event configuration
        /// </summary>
        protected override void _saveEventConfig(TextWriter textWriter)
        {
            if (null != textWriter)
            {
                textWriter.WriteLine(_paramId);
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadParamAddrEvent.cpp", 69U);
            }
        }

        /// <summary>
        ///     Load event configuration
        /// </summary>
        protected override void _loadEventConfig(TextReader textReader)
        {
            if (null != textReader)
            {
                // This reads the single line written by _saveEventConfig. A non-numeric line makes
                // uint.Parse throw.
                _paramId = uint.Parse(textReader.ReadLine());
            }
            else
            {
                throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadParamAddrEvent.cpp", 86U);
            }
        }

        /// <summary>
        ///     Checks the request data.
        /// </summary>
        /// <returns><c>true</c> if the request data matches, <c>false</c> otherwise.</returns>
        /// <param name="reqData">Request data.</param>
        [return: MarshalAs(UnmanagedType.U1)]
        protected override unsafe bool _isDataMatched(EventData2* reqData)
        {
            bool result = false;
            if (null != reqData)
            {
                // The request is read as raw memory. The int at byte offset 4 must be ReadAddrById
                // before the int at byte offset 20 is compared with the parameter ID.
                if (*(int*)((byte*)reqData + 4) == (int)CallbackData.RequestTypes.ReadAddrById)
                {
                    // The ID is compared as a signed int, so IDs at or above 0x80000000 still
                    // match on their bit pattern.
                    result = *(int*)((byte*)reqData + 20) == (int)_paramId;
                }

                // A request whose kind field differs is reported as not matched rather than as an
                // error.
                return result;
            }

            throw new NemesisException("INVALID Request Data", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                NemesisErrorType_t.NEMESIS_ERR_PTR, "ReadParamAddrEvent.cpp", 51U);
        }
    }
}
