using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace NemesisCore
{
    /// <summary>
    ///     Response task.
    /// </summary>
    public class ResponseTask : Task
    {
        /// <summary>
        /// The sub-tasks are played in turn. _currentIndex points at the one the next run will
        /// enqueue.
        /// </summary>
        private List<Task> _tasks;
        private uint _currentIndex;
        private bool _autoRun;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ResponseTask" /> class.
        /// </summary>
        /// <param name="taskList">Task list.</param>
        /// <param name="autoRun">If set to <c>true</c> auto run.</param>
        /// <param name="simId">Simulation id.</param>
        public ResponseTask(List<Task> taskList, [MarshalAs(UnmanagedType.U1)] bool autoRun, int simId) : base(0u,
            0u, simId)
        {
            _tasks = taskList;
            _currentIndex = 0u;
            _autoRun = autoRun;
        }

        /// <summary>
        ///     Runs the impl.
        /// </summary>
        protected override void RunImpl()
        {
            // The index must be within the list, so an empty list makes this throw.
            Task subTask = _tasks[(int)_currentIndex];
            var responseManager = ConnectionManager.Instance.GetResponseManager(SimId);
            // A repeating sub-task with a delay under 10 gets 10 added to its delay, e.g. 3
            // becomes 13. The change persists on the sub-task, so it shows in later saves.
            if (subTask.RepeatCount > 0 && subTask.Delay < 10U)
            {
                subTask.Delay += 10U;
            }

            // With auto run, this task is queued again after the sub-task, so the chain keeps
            // cycling without a new trigger.
            if (_autoRun)
            {
                ResponseManager.Enqueue(subTask);
                ResponseManager.Enqueue(this);
            }
            else
            {
                ResponseManager.Enqueue(subTask);
            }

            // The index wraps round-robin: with 3 sub-tasks it goes 0, 1, 2 and back to 0.
            if (_tasks.Count - 1 == (int)_currentIndex)
            {
                _currentIndex = 0U;
            }
            else
            {
                _currentIndex++;
            }
        }

        /// <summary>
        ///     Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public override string DisplayName
        {
            get
            {
                string text = "";
                foreach (var task in _tasks)
                {
                    text += $"({task.DisplayName}) ";
                }
                return text;
            }
        }

        /// <summary>
        ///     Gets or sets the simulation identifier.
        /// </summary>
        /// <value>The simulation identifier.</value>
        public override int SimId
        {
            set
            {
                // Sub-tasks are moved to the same simulation first, so they use the same response
                // manager as this task.
                foreach (var task in _tasks)
                {
                    task.SimId = value;
                }

                base.SimId = value;
            }
        }

        /// <summary>
        ///     Gets or sets the task list.
        /// </summary>
        /// <value>The task list.</value>
        public List<Task> TaskList
        {
            get => _tasks;
            set
            {
                // A new list is played from its first sub-task.
                _tasks = value;
                _currentIndex = 0u;
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether use auto run
        /// </summary>
        /// <value><c>true</c> if use auto run, <c>false</c> otherwise.</value>
        public bool AutoRun
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get => _autoRun;
            [param: MarshalAs(UnmanagedType.U1)] set => _autoRun = value;
        }

        /// <summary>
        ///     Save task configuration
        /// </summary>
        protected override void _saveTaskConfig(TextWriter textWriter)
        {
            if (null != textWriter)
            {
                // The count and auto-run flag precede the sub-tasks. Each sub-task is written with
                // its type name by TaskStreamBuilder, and bool is saved as "True" or "False".
                textWriter.WriteLine(_tasks.Count);
                textWriter.WriteLine(_autoRun);
                foreach (var task in _tasks)
                {
                    TaskStreamBuilder.SaveTaskToStream(task, textWriter);
                }
            }
            else
            {
                throw new NemesisException("File write exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ResponseTask.cpp", 111U);
            }
        }

        /// <summary>
        ///     Load task configuration
        /// </summary>
        protected override void _loadTaskConfig(TextReader textReader)
        {
            if (null != textReader)
            {
                int count = int.Parse(textReader.ReadLine());
                // The comparison ignores case, so "True" as written by the save is read back as
                // true. Any other text becomes false.
                _autoRun = textReader.ReadLine().ToLower() == "true";
                _tasks = new List<Task>();
                _currentIndex = 0u;
                for (int i = 0; i < count; i++)
                {
                    _tasks.Add(TaskStreamBuilder.LoadTaskFromStream(textReader));
                }
            }
            else
            {
                throw new NemesisException("File read exception", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ResponseTask.cpp", 134U);
            }
        }

        /// <summary>
        ///     Updates a value of a parameter in the ReadByIDTask and ReadByAddrTask sub-tasks of the ResponseTask
        /// </summary>
        /// <param name="Id">The parameter Id to be updated</param>
        /// <param name="value">The new value for this parameter</param>
        protected override void _updateTaskConfig(uint Id, string value)
        {
            if (null != value)
            {
                foreach (var task in _tasks)
                {
                    // Only sub-tasks of exactly these two types get the update, because types are
                    // compared by name. Other tasks keep their values.
                    if (task.GetType().Name == typeof(ReadByIDTask).Name ||
                        task.GetType().Name == typeof(ReadByAddrTask).Name)
                    {
                        task.UpdateConfiguration(Id, value);
                    }
                }
            }
            else
            {
                throw new NemesisException("Bad pointer", NemesisExceptionCode_t.NEMESIS_ERR_BAD_PTR,
                    NemesisErrorType_t.NEMESIS_ERR_PTR, "ResponseTask.cpp", 55U);
            }
        }
    }
}
