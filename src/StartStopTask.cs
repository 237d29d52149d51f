using System.IO;

namespace NemesisCore
{
    /// <summary>
    ///     Start stop task.
    /// </summary>
    public class StartStopTask : Task
    {
        private int _eventId;
        private StartStopEnum_t _action;

        /// <summary>
        ///     Initializes a new instance of the <see cref="StartStopTask" /> class.
        /// </summary>
        /// <param name="eventID">Event identifier.</param>
        /// <param name="startStopEnum">Start stop enum.</param>
        /// <param name="repeatCount">Repeat count.</param>
        /// <param name="delay">Delay.</param>
        /// <param name="simId">Simulation id.</param>
        public StartStopTask(int eventID, StartStopEnum_t startStopEnum, int repeatCount, uint delay, int simId) :
            base(delay, (uint)repeatCount, simId)
        {
            _eventId = eventID;
            _action = startStopEnum;
        }

        /// <summary>
        ///     Runs the impl.
        /// </summary>
        protected override void RunImpl()
        {
            // This runs against the response manager of this task's simulation.
            ResponseManager responseManager = ConnectionManager.Instance.GetResponseManager(SimId);
            // Only START and STOP act. Any other action value does nothing.
            if (_action != StartStopEnum_t.START)
            {
                if (_action == StartStopEnum_t.STOP)
                {
                    responseManager.StopTask(_eventId);
                }
            }

            else
            {
                responseManager.StartTask(_eventId);
            }
        }

        /// <summary>
        ///     Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public override string DisplayName =>
            $"StartStopTask: {_eventId}";

        /// <summary>
        ///     Save task configuration
        /// </summary>
        protected override void _saveTaskConfig(TextWriter textWriter)
        {
            if (null != textWriter)
            {
                // The event ID comes first, then the action as an int. _loadTaskConfig reads them
                // in that order.
                textWriter.WriteLine(_eventId);
                textWriter.WriteLine((int)_action);
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "StartStopTask.cpp", 63U);
            }
        }

        /// <summary>
        ///     Load task configuration
        /// </summary>
        protected override void _loadTaskConfig(TextReader textReader)
        {
            if (null != textReader)
            {
                // A non-numeric line makes int.Parse throw. Any int is accepted as the action,
                // even one with no named enum value.
                _eventId = int.Parse(textReader.ReadLine());
                _action = (StartStopEnum_t)int.Parse(textReader.ReadLine());
            }
            else
            {
                throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "StartStopTask.cpp", 80U);
            }
        }
    }
}
