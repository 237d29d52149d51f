/*
 * Writes a task to text as its runtime type name followed by its own configuration lines, and
 * reads it back by picking a task type from that name, building it with placeholder arguments,
 * then letting the task read the rest of its configuration. ResponseTask calls back into both
 * methods for each sub-task, so nested task lists are saved and loaded recursively in the same
 * format.
 */
using System.IO;

namespace NemesisCore
{
    /// <summary>
    ///     Task stream builder.
    /// </summary>
    public class TaskStreamBuilder
    {
        /// <summary>
        ///     Saves the task to stream.
        /// </summary>
        /// <param name="task">Task.</param>
        /// <param name="textWriter">Text writer.</param>
        public static void SaveTaskToStream(Task task, TextWriter textWriter)
        {
            // The type name goes first so that LoadTaskFromStream can choose which task to build
            // before any of that task's fields are read.
            textWriter.WriteLine(task.GetType().Name);
            task.SaveConfiguration(textWriter);
        }

        /// <summary>
        ///     Loads the task from stream.
        /// </summary>
        /// <returns>The task from stream.</returns>
        /// <param name="textReader">Text reader.</param>
        public static Task LoadTaskFromStream(TextReader textReader)
        {
            Task task;

            // A null line at the end of the stream matches none of the names below and falls
            // through to the ResponseTask branch.
            string taskName = textReader.ReadLine();

            if (taskName == typeof(ReadByAddrTask).Name)
            {
                // The zero and null constructor arguments here and below are placeholders; the
                // LoadConfiguration call at the end reads the real values from the stream.
                task = new ReadByAddrTask(0u, null, 0, 0u, 0);
            }
            else if (taskName == typeof(ReadByIDTask).Name || taskName == "ReadByNameTask")
            {
                // The name "ReadByNameTask" is also accepted and loaded as a ReadByIDTask.
                task = new ReadByIDTask(null, 0, 0u, 0);
            }
            else if (taskName == typeof(BroadcastTask).Name)
            {
                task = new BroadcastTask(null, 0, 0u, 0);
            }
            else if (taskName == typeof(ReadParamAddrTask).Name)
            {
                task = new ReadParamAddrTask(0u, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0u, 0);
            }
            else if (taskName == typeof(ServiceTask).Name)
            {
                task = new ServiceTask(null, null, Task.CommandResponseType.CMD_RESP_ACK, 0, 0u, 0);
            }
            else if (taskName == typeof(StartStopTask).Name)
            {
                task = new StartStopTask(0, StartStopEnum_t.START, 0, 0u, 0);
            }
            else if (taskName == typeof(WriteByAddrTask).Name)
            {
                task = new WriteByAddrTask(0u, 0u, 0, 0, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0u, 0);
            }
            else if (taskName == typeof(WriteByIDTask).Name || taskName == "WriteByNameTask")
            {
                // The name "WriteByNameTask" is also accepted and loaded as a WriteByIDTask.
                task = new WriteByIDTask(null, Task.CommandErrorCode.CMD_NO_ERROR, 0, 0u, 0);
            }
            else
            {
                // Any name not matched above is treated as a ResponseTask, including the name
                // "ResponseTask" itself.
                task = new ResponseTask(null, false, 0);
            }

            task.LoadConfiguration(textReader);
            return task;
        }
    }
}
