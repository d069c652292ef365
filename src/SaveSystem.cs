/*
 * Runs file work on one background thread while the caller's thread handles state and callbacks.
 * Each public method wraps its request in a task and queues it. The worker takes tasks in FIFO
 * order and runs Execute, which only touches files. success is set when Execute does not throw,
 * and every task, failed or not, is passed back on the done queue. Update() or Wait() then calls
 * each task's Complete, which restores loaded data into the game objects and runs the callback.
 * _taskCount is raised in Add and lowered in Complete, both on the caller's thread. hasTask is
 * therefore true from the request until the callback has run. Save data is serialised into memory
 * at the call, so later changes to the game do not reach the file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace UnityExtensions.Save
{
    /// <summary>
    /// Saves, loads and deletes files on a background thread, one task at a time and in the order asked for.
    /// Saves are recorded at the call; restores and callbacks run on the game thread, in Update() or Wait().
    /// </summary>
    public class SaveSystem
    {
        /// <summary>
        /// The description is stored in a separate file next to the save file. DeleteTask removes
        /// both files.
        /// </summary>
        internal const string DescriptionExtension = ".description";

        /// <summary>
        /// There is one consumer and the queue is FIFO, so tasks run in the order they were added.
        /// A load queued right after a save of the same file reads the new bytes.
        /// </summary>
        private readonly BlockingCollection<SaveSystemTask> _pendingTasks = new BlockingCollection<SaveSystemTask>();
        private readonly BlockingCollection<SaveSystemTask> _doneTasks = new BlockingCollection<SaveSystemTask>();
        /// <summary>
        /// Counts tasks that have been added but whose Complete has not yet run. Wait loops on this
        /// count.
        /// </summary>
        private int _taskCount;

        /// <summary>
        /// Is there any task whose callback has not run yet.
        /// </summary>
        public bool hasTask => _taskCount > 0;

        public SaveSystem()
        {
            // GetConsumingEnumerable blocks while the queue is empty. CompleteAdding is never
            // called here, so the worker loops for as long as the process lives.
            var thread = new Thread(() =>
            {
                foreach (var task in _pendingTasks.GetConsumingEnumerable())
                {
                    try
                    {
                        task.Execute();
                        // success is set only after Execute returns. An exception skips this line
                        // and leaves success false.
                        task.success = true;
                    }
                    catch (Exception) { }  // success stays false, and the callback tells the caller.
                    // Failed tasks are also handed back, so their callbacks still run.
                    _doneTasks.Add(task);
                }
            });
            // As a background thread, the worker does not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Call it once a frame: runs the callbacks of finished tasks.
        /// </summary>
        public void Update()
        {
            while (_doneTasks.TryTake(out var task)) Complete(task);
        }

        /// <summary>
        /// Block until every task, including those added by callbacks meanwhile, is finished and its callback has run.
        /// </summary>
        public void Wait()
        {
            while (_taskCount > 0) Complete(_doneTasks.Take());
        }

        /// <summary>
        /// The count drops before the callback runs. A callback that queues a new task raises it
        /// again, for example 1 → 0 → 1, so Wait keeps looping.
        /// </summary>
        private void Complete(SaveSystemTask task)
        {
            _taskCount--;
            task.Complete();
        }

        private void Add(SaveSystemTask task)
        {
            _taskCount++;
            _pendingTasks.Add(task);
        }

        private static MemoryStream Record(ISave save)
        {
            // approximateSize only presizes the buffer. Other saves start at capacity 0 and the
            // stream grows as needed.
            var stream = new MemoryStream(save is IMeasurable measurable ? (int)measurable.approximateSize : 0);
            // Serialisation happens now, on the caller's thread. A test saves level 5, sets level
            // 6 before Wait, and still loads 5.
            save.Record(stream);
            return stream;
        }

        public void SaveAsync(string fileName, ISave save, Action<SaveTask> callback)
        {
            // With no description stream, SaveTask writes no description file and leaves any
            // existing one untouched.
            Add(new SaveTask(fileName, Record(save), null, default, false, callback));
        }

        public void SaveAsync(string fileName, ISave save, SaveDescription description, bool autoDispose,
            Action<SaveTask> callback)
        {
            var descriptionStream = new MemoryStream();
            // Disposing the writer closes the stream, but MemoryStream.ToArray still works on a
            // closed stream, so Execute can read it later.
            using (var writer = new BinaryWriter(descriptionStream))
                description.Record(writer);
            // The description is also kept on the task so that autoDispose can destroy its icon
            // when the task completes.
            Add(new SaveTask(fileName, Record(save), descriptionStream, description, autoDispose, callback));
        }

        public void LoadAsync(string fileName, ISave save, bool autoReset, Action<LoadTask> callback)
        {
            // The file bytes are read on the worker. The save is only restored later, in Complete.
            Add(new LoadTask(fileName, save, autoReset, callback));
        }

        public void LoadDescriptionAsync(string fileName, Action<LoadDescriptionTask> callback)
        {
            // Only the description file is read here, not the save itself.
            Add(new LoadDescriptionTask(fileName + DescriptionExtension, callback));
        }

        public void DeleteAsync(string fileName, Action<DeleteTask> callback)
        {
            Add(new DeleteTask(fileName, callback));
        }

        public void ValidateAsync(string[] fileNames, Action<ValidateTask> callback)
        {
            Add(new ValidateTask(fileNames, callback));
        }
    }

    public abstract class SaveSystemTask
    {
        /// <summary>
        /// The worker sets success. LoadTask and LoadDescriptionTask clear it again if decoding
        /// fails in Complete.
        /// </summary>
        public bool success { get; internal set; }

        /// <summary>
        /// The file work, on the background thread.
        /// </summary>
        internal abstract void Execute();

        /// <summary>
        /// Restores what was read and runs the callback, on the game thread.
        /// </summary>
        internal abstract void Complete();
    }

    public class SaveTask : SaveSystemTask
    {
        private readonly string _fileName;
        private readonly MemoryStream _stream, _descriptionStream;
        private readonly bool _autoDispose;
        private readonly Action<SaveTask> _callback;
        public SaveDescription description { get; private set; }

        internal SaveTask(string fileName, MemoryStream stream, MemoryStream descriptionStream,
            SaveDescription description, bool autoDispose, Action<SaveTask> callback)
        {
            _fileName = fileName;
            _stream = stream;
            _descriptionStream = descriptionStream;
            this.description = description;
            _autoDispose = autoDispose;
            _callback = callback;
        }

        internal override void Execute()
        {
            string directory = Path.GetDirectoryName(_fileName);
            // GetDirectoryName returns empty or null for a bare file name. The folder is created
            // only when a directory part exists.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The save file is written before the description file. If the second write fails, the
            // task reports failure even though the save data is already on disk.
            File.WriteAllBytes(_fileName, _stream.ToArray());
            if (_descriptionStream != null)
                File.WriteAllBytes(_fileName + SaveSystem.DescriptionExtension, _descriptionStream.ToArray());
        }

        internal override void Complete()
        {
            if (_autoDispose)
            {
                // description is a property returning a struct, so calling Dispose on it directly
                // would only null the icon on a temporary copy. Disposing a local copy and storing
                // it back keeps the null icon.
                var disposed = description;
                disposed.Dispose();
                description = disposed;
            }
            // With autoDispose, the callback sees the description with its icon already destroyed
            // and set to null.
            _callback?.Invoke(this);
        }
    }

    public class LoadTask : SaveSystemTask
    {
        private readonly string _fileName;
        private readonly ISave _save;
        private readonly bool _autoReset;
        private readonly Action<LoadTask> _callback;
        private byte[] _data;

        internal LoadTask(string fileName, ISave save, bool autoReset, Action<LoadTask> callback)
        {
            _fileName = fileName;
            _save = save;
            _autoReset = autoReset;
            _callback = callback;
        }

        /// <summary>
        /// A missing or unreadable file throws here, which leaves success false.
        /// </summary>
        internal override void Execute() => _data = File.ReadAllBytes(_fileName);

        internal override void Complete()
        {
            if (success)
            {
                try
                {
                    // Restore runs on the caller's thread because the save's fields belong to the
                    // game.
                    using (var stream = new MemoryStream(_data, false))
                        _save.Restore(stream);
                }
                catch (Exception)
                {
                    // Damaged data counts as a failure. For example, a 1-byte file makes ReadInt32
                    // throw.
                    success = false;
                }
            }
            // Reset runs both when the file could not be read and when decoding threw. The
            // callback runs after the reset.
            if (!success && _autoReset) _save.Reset();
            _callback?.Invoke(this);
        }
    }

    public class LoadDescriptionTask : SaveSystemTask
    {
        private readonly string _fileName;
        private readonly Action<LoadDescriptionTask> _callback;
        private byte[] _data;
        public SaveDescription description { get; private set; }

        internal LoadDescriptionTask(string fileName, Action<LoadDescriptionTask> callback)
        {
            _fileName = fileName;
            _callback = callback;
        }

        internal override void Execute() => _data = File.ReadAllBytes(_fileName);

        internal override void Complete()
        {
            if (success)
            {
                var loaded = new SaveDescription();
                try
                {
                    using (var reader = new BinaryReader(new MemoryStream(_data, false)))
                        loaded.Restore(reader);
                    // description is assigned only after a complete read, so a failed read leaves
                    // it at its default.
                    description = loaded;
                }
                catch (Exception)
                {
                    // Disposing the partly read description destroys any icon it already created.
                    loaded.Dispose();
                    success = false;
                }
            }
            _callback?.Invoke(this);
        }
    }

    public class DeleteTask : SaveSystemTask
    {
        private readonly string _fileName;
        private readonly Action<DeleteTask> _callback;

        internal DeleteTask(string fileName, Action<DeleteTask> callback)
        {
            _fileName = fileName;
            _callback = callback;
        }

        internal override void Execute()
        {
            // File.Delete does not throw for an absent file, so a save without a description file
            // still deletes successfully.
            File.Delete(_fileName);
            File.Delete(_fileName + SaveSystem.DescriptionExtension);
        }

        internal override void Complete() => _callback?.Invoke(this);
    }

    public class ValidateTask : SaveSystemTask
    {
        private readonly string[] _fileNames;
        private readonly Action<ValidateTask> _callback;
        public bool[] fileExists { get; private set; }

        internal ValidateTask(string[] fileNames, Action<ValidateTask> callback)
        {
            _fileNames = fileNames;
            _callback = callback;
        }

        /// <summary>
        /// File.Exists returns false instead of throwing for a bad path. The result array lines up
        /// with the input names, one entry per file name.
        /// </summary>
        internal override void Execute() => fileExists = Array.ConvertAll(_fileNames, File.Exists);

        internal override void Complete() => _callback?.Invoke(this);
    }
}
