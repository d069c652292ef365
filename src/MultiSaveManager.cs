/*
 * Slot saves and a newest-first list of queue saves are each tracked as an id with an existence
 * flag and a description. The manager's own file, written through the BinarySave Record and
 * Restore hooks, keeps the last accessed id and the order of the queue. Initialize has to run
 * first: it checks which slot files exist, loads the manager file (which reorders the queue
 * entries), then checks the queue files and moves the existing ones to the front. BeginUIMode
 * builds UI items that point into these arrays and fills them in as descriptions load, and
 * EndUIMode disposes them. Load, save and delete requests go through SaveSystem, and the arrays,
 * the last accessed id and the UI items are updated in the callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace UnityExtensions.Save
{
    /// <summary>
    /// An easy-to-use save system that combines slot saves, queue saves and UI.
    /// </summary>
    public class MultiSaveManager : BinarySave
    {
        /// <summary>
        /// None is the default value, so a new manager starts outside UI mode.
        /// </summary>
        public enum UIMode
        {
            /// <summary>
            /// No UI mode.
            /// </summary>
            None,
            /// <summary>
            /// Only show slot saves.
            /// </summary>
            Slots,
            /// <summary>
            /// Only show queue saves.
            /// </summary>
            Queue,
            /// <summary>
            /// Show slot saves and queue saves.
            /// </summary>
            SlotsAndQueue,
            /// <summary>
            /// Queue saves and existing slot saves are arranged together in a queue.
            /// </summary>
            AllInOneQueue
        }

        /// <summary>
        /// It can be a slot save or a queue save.
        /// </summary>
        private struct SaveId : IEquatable<SaveId>
        {
            /// <summary>
            /// isSlot is false and index is -1, so this id's file name would be "Queue-1".
            /// hasLastAccessedRecord and the slot checks compare against this value.
            /// </summary>
            public static readonly SaveId invalid = new SaveId { index = -1 };

            public bool isSlot;
            public int index;

            /// <summary>
            /// The name is the prefix followed by the decimal index, for example slot 2 gives
            /// "Slot2" and queue 0 gives "Queue0". GetFullPath adds the directory.
            /// </summary>
            public string fileName => string.Format("{0}{1}", isSlot ? SlotSavePrefix : QueueSavePrefix, index);

            /// <summary>
            /// Both fields must match, so slot 1 and queue 1 count as different saves.
            /// </summary>
            public static bool operator ==(SaveId a, SaveId b) => a.isSlot == b.isSlot && a.index == b.index;
            public static bool operator !=(SaveId a, SaveId b) => a.isSlot != b.isSlot || a.index != b.index;
            public bool Equals(SaveId other) => isSlot == other.isSlot && index == other.index;
            public override bool Equals(object obj) => throw new Exception("What are you doing?");

            /// <summary>
            /// Slots hash to their index and queue ids hash to negative values. For example, slot 3
            /// gives 3 and queue 3 gives -4, so a slot and a queue save with the same index get
            /// different hashes.
            /// </summary>
            public override int GetHashCode()
            {
                if (isSlot) return index;
                else return -index - 1;
            }
        }

        /// <summary>
        /// exists stays false until validation or a successful save sets it. The description is
        /// disposed when the entry is overwritten, deleted or when UI mode ends.
        /// </summary>
        private struct SaveInfo
        {
            public SaveId id;
            public bool exists;
            public SaveDescription description;
        }

        /// <summary>
        /// Items are disposable because EndUIMode disposes every item that createUIItem returned.
        /// </summary>
        public interface IUIItem : IDisposable
        {
            void SetExistence(bool existing, bool isSlot);
            void SetLastAccessed(bool isLastAccessed);
            void SetDescription(SaveDescription description);
        }

        /// <summary>
        /// The file with this name holds only what Record writes: the last accessed id and the
        /// queue order.
        /// </summary>
        private const string ManagerName = "Manager";
        private const string QueueSavePrefix = "Queue";
        private const string SlotSavePrefix = "Slot";

        public SaveSystem saveSystem { get; private set; }
        public ISave gameSave { get; private set; }
        /// <summary>
        /// When this is null or empty, GetFullPath returns the bare file names.
        /// </summary>
        public string directory { get; private set; }

        /// <summary>
        /// How many queue saves currently exist.
        /// </summary>
        public int queueCount { get; private set; }

        /// <summary>
        /// What is the save that was last loaded or saved.
        /// </summary>
        private SaveId _lastAccessedSaveId;

        /// <summary>
        /// Position i holds slot i, and Initialize gives it the id for slot i.
        /// </summary>
        private SaveInfo[] _slotSaves;
        /// <summary>
        /// The entries are ordered newest first, and the first queueCount of them exist. The ids
        /// are moved around rather than the files, so each save keeps its file name while its
        /// position changes.
        /// </summary>
        private SaveInfo[] _queueSaves;

        /// <summary>
        /// Is there any task (Load/Save/Delete) unprocessed.
        /// </summary>
        public bool hasTask => saveSystem.hasTask;
        public bool hasLastAccessedRecord => _lastAccessedSaveId != SaveId.invalid;
        public int slotCapacity => _slotSaves.Length;
        public int queueCapacity => _queueSaves.Length;

        private UIMode _uiMode;
        /// <summary>
        /// List of Actual save info of currently enabled save and UI items.
        /// 
        /// For all-in-one mode: 
        /// Slot info is appended to queue info list.
        /// And 'SaveInfo[] saves' points to either '_slotSaves' or '_queueSaves', 'int index' is the index in the point array,
        /// and the two parameters form a real pointer to Actual save info.
        /// </summary>
        private List<(SaveInfo[] saves, int index, IUIItem uiItem)> _uiList;
        /// <summary>
        /// This is -1 when no UI item is marked as last accessed.
        /// </summary>
        private int _lastAccessedUIIndex;

        /// <summary>
        /// Registering these lets Record call writer.Write(id) and Restore call
        /// reader.Read&lt;SaveId&gt;(). An id is written as a bool followed by an Int32, and the
        /// initializer reads them back in that same order.
        /// </summary>
        static MultiSaveManager()
        {
            IOExtensions.Register<SaveId>((w, id) =>
            {
                w.Write(id.isSlot);
                w.Write(id.index);
            });
            IOExtensions.Register((r) => new SaveId { isSlot = r.ReadBoolean(), index = r.ReadInt32() });
        }

        private string GetFullPath(string fileName)
        {
            // For example, directory "Saves" and file "Slot0" give "Saves/Slot0".
            return string.IsNullOrEmpty(directory) ? fileName : $"{directory}/{fileName}";
        }

        /// <summary>
        /// Register the save for the game.
        /// </summary>
        /// <param name="gameSave"></param>
        public void RegistGameSave(ISave gameSave) => this.gameSave = gameSave;

        /// <summary>
        /// Create MultiSave Manager.
        /// </summary>
        /// <param name="saveSystem"></param>
        /// <param name="directory"></param>
        /// <param name="gameSave">Your game save that implements ISave interface.</param>
        /// <param name="slotCapacity">How many slots can store save.</param>
        /// <param name="queueCapacity">How many queues can store save and play back.</param>
        public MultiSaveManager(SaveSystem saveSystem, ISave gameSave, string directory,
            int slotCapacity, int queueCapacity)
        {
            this.saveSystem = saveSystem;
            this.gameSave = gameSave;
            this.directory = directory;

            // Until Initialize runs, every entry has the default id (queue 0) and exists is false.
            _slotSaves = new SaveInfo[slotCapacity];
            _queueSaves = new SaveInfo[queueCapacity];
        }

        /// <summary>
        /// Initialize with your game save and paths.
        /// </summary>
        public void Initialize(Action callback)
        {
            // Make file names, and check their existences.
            string[] fileNames = new string[_slotSaves.Length];
            for (int i = 0; i < _slotSaves.Length; i++)
            {
                SaveId id = new SaveId { isSlot = true, index = i };
                _slotSaves[i].id = id;
                fileNames[i] = GetFullPath(id.fileName);
            }
            // Results are applied only when the check succeeds. fileExists lines up with fileNames
            // by position.
            saveSystem.ValidateAsync(fileNames, task =>
            {
                if (task.success)
                    for (int i = 0; i < _slotSaves.Length; i++)
                        _slotSaves[i].exists = task.fileExists[i];
            });

            // Make file names, load last save manager data, and check queue save existences.
            for (int i = 0; i < _queueSaves.Length; i++)
                _queueSaves[i].id = new SaveId { isSlot = false, index = _queueSaves.Length - i - 1 };
            // Just before this load, the queue ids are set in descending order: with a capacity of
            // 3 the array holds Queue2, Queue1, Queue0. Restore then reorders them to match the
            // manager file. The load callback ignores its task, so the queue existence check runs
            // whether or not that file was read.
            saveSystem.LoadAsync(GetFullPath(ManagerName), this, true, _ =>
            {
                // The names are built after Restore, so they follow the restored order.
                var fileNames = new string[_queueSaves.Length];
                for (int i = 0; i < _queueSaves.Length; i++)
                    fileNames[i] = GetFullPath(_queueSaves[i].id.fileName);
                saveSystem.ValidateAsync(fileNames, task =>
                {
                    if (task.success)
                    {
                        // Update existence.
                        for (int i = 0; i < _queueSaves.Length; i++)
                        {
                            _queueSaves[i].exists = task.fileExists[i];
                            // queueCount counts up from its current value, once for each queue
                            // file found.
                            if (task.fileExists[i]) queueCount++;
                        }

                        // Since the order of file ids may disagree with the order of files exist, swap the existing queues towards the beginning and then arrange the file ids.
                        if (queueCount > 0)
                        {
                            // i looks ahead for the next existing entry, and each gap at j is
                            // swapped with it. Existing entries keep their relative order.
                            // Example: exists F,T,F,T becomes T,F,F,T after j=0, then T,T,F,F
                            // after j=1, and at j=2 the search runs off the end and the loop
                            // stops.
                            for (int i = -1, j = 0; j < _queueSaves.Length; j++)
                            {
                                if (!_queueSaves[j].exists)
                                {
                                    // The search for an existing entry has to start after the gap
                                    // at j and never behind it.
                                    if (i < j) i = j;
                                    while (++i < _queueSaves.Length && !_queueSaves[i].exists) ;
                                    // Nothing after j exists, so everything that remains is
                                    // already in place.
                                    if (i == _queueSaves.Length) break;
                                    else
                                    {
                                        var temp = _queueSaves[i];
                                        _queueSaves[i] = _queueSaves[j];
                                        _queueSaves[j] = temp;
                                    }
                                }
                            }
                        }
                    }
                    // The callback runs even when the queue check fails.
                    callback?.Invoke();
                });
            });
        }

        /// <summary>
        /// Only the last accessed id is cleared. The queue order in memory is left as it is.
        /// </summary>
        public override void Reset() => _lastAccessedSaveId = SaveId.invalid;

        protected override void Restore(BinaryReader reader)
        {
            // The file holds the last accessed id, a count, and then the stored queue ids in
            // order.
            _lastAccessedSaveId = reader.Read<SaveId>();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                SaveId id = reader.Read<SaveId>();
                // Each stored id is searched for from position i onward and swapped into position
                // i, so the first count positions take the stored order. Example: the array
                // Q2,Q1,Q0 with stored Q0,Q2 becomes Q0,Q1,Q2 and then Q0,Q2,Q1. An id that is not
                // found leaves position i unchanged.
                int index = Array.FindIndex(_queueSaves, i, v => v.id == id);
                if (index >= 0)
                {
                    SaveInfo temp = _queueSaves[i];
                    _queueSaves[i] = _queueSaves[index];
                    _queueSaves[index] = temp;
                }
            }
        }

        /// <summary>
        /// This layout must match what Restore reads back.
        /// </summary>
        protected override void Record(BinaryWriter writer)
        {
            writer.Write(_lastAccessedSaveId);
            writer.Write(queueCount);
            // Only the existing queue ids are written, newest first.
            for (int i = 0; i < queueCount; i++)
                writer.Write(_queueSaves[i].id);
        }

        /// <summary>
        /// createUIItem receives the list index that the new item will have. This call must be
        /// paired with EndUIMode.
        /// </summary>
        public void BeginUIMode(UIMode uiMode, Func<int, IUIItem> createUIItem)
        {
            if (_uiMode != UIMode.None) throw new Exception("EnterUIMode and QuitUIMode must be called in pairs.");
            if (uiMode == UIMode.None) throw new Exception("The UI mode to enter can not be None.");
            _uiMode = uiMode;

            // We need this pool to save UI Item after existence check, or in case that the queue load is finished before await is completed.
            if (_uiList == null) _uiList = new List<(SaveInfo[] saves, int index, IUIItem uiItem)>(
                _slotSaves.Length + _queueSaves.Length);
            _lastAccessedUIIndex = -1;

            saveSystem.Wait();
            bool needSort;
            // The first count entries of the array are appended. In Slots and SlotsAndQueue modes
            // the slots come first, so a slot's UI index equals its slot index, which the slot
            // save methods rely on.
            void AddSaveUIItems(SaveInfo[] saves, int count)
            {
                for (int i = 0; i < count; i++)
                    _uiList.Add((saves, i, createUIItem(_uiList.Count)));
            }
            // In all-in-one mode only slots that exist are appended, after the queue items, and
            // their positions are fixed later by sorting on timestamps.
            void AddExistingSlotUIItems()
            {
                for(int i = 0;i < _slotSaves.Length; i++)
                {
                    if (_slotSaves[i].exists)
                    {
                        _uiList.Add((_slotSaves, i, createUIItem(_uiList.Count)));
                        needSort = true;  // Slot orders and other UI orders must be adjusted.
                    }
                }
            }
            // The local functions capture needSort, so it is reset before the switch runs them.
            needSort = false;
            switch (uiMode)
            {
                case UIMode.Slots: AddSaveUIItems(_slotSaves, _slotSaves.Length); break;
                // Only the first queueCount entries are listed, which are the queue saves that
                // exist.
                case UIMode.Queue: AddSaveUIItems(_queueSaves, queueCount); break;
                case UIMode.SlotsAndQueue:
                    AddSaveUIItems(_slotSaves, _slotSaves.Length);
                    AddSaveUIItems(_queueSaves, queueCount);
                    break;
                case UIMode.AllInOneQueue:
                    AddSaveUIItems(_queueSaves, queueCount);
                    AddExistingSlotUIItems();
                    break;
            }

            // Start loading save description.
            int loadCount = 0;
            // Each UI item is filled in from its save's description once that description has
            // loaded.
            void GetSaveDescription(int uiIndex)
            {
                // Select info of slot and UI item by UI index.
                var (saves, index, uiItem) = _uiList[uiIndex];
                // A missing save is shown straight away as empty, without a load.
                if (saves[index].exists)
                    saveSystem.LoadDescriptionAsync(GetFullPath(saves[index].id.fileName), task =>
                    {
                        // In all-in-one mode every listed save exists and triggers one load, so
                        // loadCount reaches _uiList.Count only after the last description has
                        // arrived.
                        loadCount++;
                        // If UI mode ended before the load finished, the description is disposed
                        // instead of being stored.
                        if (_uiMode != UIMode.None)
                        {
                            // The description is stored in the array, not in the list, so
                            // EndUIMode and later saves dispose it through the array.
                            saves[index].description = task.description;
                            if (needSort)  // Only when we use all-in-one mode, and existing slots number is not zero.
                            {
                                // We adjust the order of the items in the UI pool by time.
                                if (loadCount == _uiList.Count)
                                {
                                    // This bubble sort orders the list newest first. Each swap
                                    // also swaps the uiItem fields, so a UI item stays at its list
                                    // position and only the save pointers move. Example:
                                    // timestamps 1,3 become 3,1, and item 0 now shows the newer
                                    // save.
                                    for (int i = 0; i < _uiList.Count - 1; i++)
                                        for (int j = 0; j < _uiList.Count - 1 - i; j++)
                                        {
                                            var uiInfo = _uiList[j];
                                            var uiInfoNext = _uiList[j + 1];
                                            if (uiInfo.saves[uiInfo.index].description.timestamp
                                                < uiInfoNext.saves[uiInfoNext.index].description.timestamp)
                                            {
                                                // The captured uiItem variable is reused as the
                                                // temporary for the swap.
                                                uiItem = uiInfo.uiItem;
                                                uiInfo.uiItem = uiInfoNext.uiItem;
                                                uiInfoNext.uiItem = uiItem;
                                                _uiList[j] = uiInfoNext;
                                                _uiList[j + 1] = uiInfo;
                                            }
                                        }
                                    // Every item is filled in only after sorting, in list order,
                                    // and the index of the last accessed save is recorded.
                                    for (int i = 0; i < _uiList.Count; i++)
                                    {
                                        (saves, index, uiItem) = _uiList[i];
                                        var save = saves[index];
                                        uiItem.SetExistence(save.exists, save.id.isSlot);
                                        uiItem.SetLastAccessed(save.id == _lastAccessedSaveId);
                                        uiItem.SetDescription(save.description);
                                        if (save.id == _lastAccessedSaveId)  // This happens when lastAccessed save is not a queue.
                                            _lastAccessedUIIndex = i;
                                    }
                                }
                            }
                            else
                            {
                                // Without sorting, each item is filled as soon as its own load
                                // finishes. Only saves that exist reach this point, so existence
                                // is set to true.
                                uiItem.SetExistence(true, saves[index].id.isSlot);
                                uiItem.SetLastAccessed(saves[index].id == _lastAccessedSaveId);
                                uiItem.SetDescription(saves[index].description);
                                if (saves[index].id == _lastAccessedSaveId)
                                    _lastAccessedUIIndex = uiIndex;
                            }
                        }
                        else task.description.Dispose();
                    });
                else
                    uiItem.SetExistence(false, true);
            }
            for (int i = 0; i < _uiList.Count; i++)
                GetSaveDescription(i);
        }

        /// <summary>
        /// Every UI item is disposed, together with the description of every entry that still has a
        /// valid pointer. An index of -1 marks a deleted queue save whose description was already
        /// disposed.
        /// </summary>
        public void EndUIMode()
        {
            if (_uiMode == UIMode.None) throw new Exception("EnterUIMode and QuitUIMode must be called in pairs.");

            // Wait until all delete tasks is finished and the file system is not occupied.
            if (_deleting) saveSystem.Wait();

            // This is set before disposal so that description loads still pending dispose their
            // results instead of storing them.
            _uiMode = UIMode.None;
            foreach (var (saves, index, uiItem) in _uiList)
            {
                uiItem.Dispose();
                if (index >= 0) saves[index].description.Dispose();
            }
            // The list is cleared but kept, so the next BeginUIMode can reuse its capacity.
            _uiList.Clear();
        }

        /// <summary>
        /// All changes to save slots and queue slots are saved to manager.
        /// </summary>
        /// <param name="lastAccessedSaveId"></param>
        private void SetLastAccessedSaveId(SaveId lastAccessedSaveId)
        {
            // The manager file is rewritten only when the id actually changes. SaveAsync takes
            // this manager as the save, so Record supplies the content.
            if (_lastAccessedSaveId != lastAccessedSaveId)
            {
                _lastAccessedSaveId = lastAccessedSaveId;
                saveSystem.SaveAsync(GetFullPath(ManagerName), this, null);
            }
        }

        /// <summary>
        /// A UI equals a slot save or a queue save.
        /// </summary>
        private void SetLastAccessedUIIndex(int uiIndex)
        {
            // The old item is unmarked and the new one is marked. Passing -1 only unmarks.
            if (uiIndex != _lastAccessedUIIndex)
            {
                if (_lastAccessedUIIndex >= 0)
                    _uiList[_lastAccessedUIIndex].uiItem.SetLastAccessed(false);
                _lastAccessedUIIndex = uiIndex;
                if (uiIndex >= 0)
                    _uiList[uiIndex].uiItem.SetLastAccessed(true);
            }
        }

        public void UIItemLoadAsync(int uiIndex, bool autoReset, Action<LoadTask> callback)
        {
            if (_uiMode == UIMode.None) throw new Exception("UIItemLoadAsync can only be called in UI mode.");
            // A pending delete moves queue entries and UI pointers when it completes, so it is
            // waited on before the entry is looked up.
            if (_deleting) saveSystem.Wait();

            var (saves, index, _) = _uiList[uiIndex];
            // The last accessed id and the UI mark are updated right away, not in the load
            // callback.
            saveSystem.LoadAsync(GetFullPath(saves[index].id.fileName), gameSave, autoReset, callback);
            SetLastAccessedSaveId(saves[index].id);
            SetLastAccessedUIIndex(uiIndex);
        }

        /// <summary>
        /// If there's no last accessed record in this manager, you should load the game progress.
        /// </summary>
        public void LoadLastAccessedAsync(bool autoReset, Action<LoadTask> callback)
        {
            // Without a record, the path is built from the invalid id, so callers should check
            // hasLastAccessedRecord first.
            if (_deleting) saveSystem.Wait();

            saveSystem.LoadAsync(GetFullPath(_lastAccessedSaveId.fileName), gameSave, autoReset, callback);
        }

        /// <summary>
        /// Slots have no fixed UI positions in AllInOneQueue mode, so this call is refused there.
        /// </summary>
        public void SaveToSlotAsync(int slotIndex, SaveDescription description, Action<SaveTask> callback)
        {
            if (_uiMode == UIMode.AllInOneQueue)
                throw new Exception("SaveToSlotAsync can not be called in AllInOneQueue UI mode.");
            if (slotIndex < 0 || slotIndex >= _slotSaves.Length) throw new IndexOutOfRangeException();
            if (_deleting) saveSystem.Wait();

            // The bool argument is true only in None and Queue modes, where no slot UI item is in
            // the list.
            saveSystem.SaveAsync(GetFullPath(_slotSaves[slotIndex].id.fileName), gameSave, description,
                _uiMode == UIMode.None || _uiMode == UIMode.Queue, task =>
            {
                if (task.success)
                {
                    // The old description is disposed before the new one from the task replaces
                    // it.
                    _slotSaves[slotIndex].description.Dispose();
                    _slotSaves[slotIndex].description = task.description;
                    _slotSaves[slotIndex].exists = true;
                    SetLastAccessedSaveId(_slotSaves[slotIndex].id);
                    if (_uiMode == UIMode.Slots || _uiMode == UIMode.SlotsAndQueue)
                    {
                        // This relies on the UI index equalling the slot index, which holds in
                        // Slots and SlotsAndQueue modes.
                        var uiItem = _uiList[slotIndex].uiItem;
                        uiItem.SetExistence(true, true);
                        SetLastAccessedUIIndex(slotIndex);  // In AllInOne mode, slot indexes and ui indexes are different.
                        uiItem.SetDescription(task.description);
                    }
                }
                callback?.Invoke(task);
            });
        }

        public void SaveToSlotAsync(int slotIndex, string title, string detail, string staticIconId, Action<SaveTask> callback)
        {
            // The timestamp is local time and sets the save's place when all-in-one mode sorts by
            // time.
            SaveDescription description = new SaveDescription
            {
                timestamp = DateTime.Now,
                title = title,
                detail = detail,
                staticIconId = staticIconId,
            };
            SaveToSlotAsync(slotIndex, description, callback);
        }

        public void SaveToSlotAsync(int slotIndex, string title, string detail, Camera camera,
            int iconWidth, int iconHeight, Action<SaveTask> callback)
        {
            SaveDescription description = new SaveDescription
            {
                timestamp = DateTime.Now,
                title = title,
                detail = detail
            };
            // The camera image becomes the description's icon at the given width and height.
            description.Capture(camera, iconWidth, iconHeight, false);
            SaveToSlotAsync(slotIndex, description, callback);
        }

        public void UIItemSaveToSlotAsync(int uiIndex, SaveDescription description, Action<SaveTask> callback)
        {
            if (_uiMode != UIMode.Slots && _uiMode != UIMode.SlotsAndQueue)
                throw new Exception("UIItemSaveToSlotAsync must be called in Slots/SlotsAndQueue UI mode.");
            // The UI index can be passed as the slot index because slots come first in these
            // modes.
            SaveToSlotAsync(uiIndex, description, callback);
        }

        public void UIItemSaveToSlotAsync(int uiIndex, string title, string detail, string staticIconId, Action<SaveTask> callback)
        {
            if (_uiMode != UIMode.Slots && _uiMode != UIMode.SlotsAndQueue)
                throw new Exception("UIItemSaveToSlotAsync must be called in Slots/SlotsAndQueue UI mode.");
            SaveToSlotAsync(uiIndex, title, detail, staticIconId, callback);
        }

        public void UIItemSaveToSlotAsync(int uiIndex, string title, string detail, Camera camera,
            int iconWidth, int iconHeight, Action<SaveTask> callback)
        {
            if (_uiMode != UIMode.Slots && _uiMode != UIMode.SlotsAndQueue)
                throw new Exception("UIItemSaveToSlotAsync must be called in Slots/SlotsAndQueue UI mode.");
            SaveToSlotAsync(uiIndex, title, detail, camera, iconWidth, iconHeight, callback);
        }

        public void SaveToLastAccessedSlotAsync(SaveDescription description, Action<SaveTask> callback = null)
        {
            // The invalid id is not a slot, so this also rejects the case where nothing has been
            // accessed.
            if (!_lastAccessedSaveId.isSlot || _lastAccessedSaveId.index < 0)
                throw new Exception("You can not use SaveToLastAccessedSlotAsync because "
                    + "the last accessed save is not a valid slot save.");
            SaveToSlotAsync(_lastAccessedSaveId.index, description, callback);
        }

        public void SaveToLastAccessedSlotAsync(string title, string detail, string staticIconId, Action<SaveTask> callback)
        {
            if (!_lastAccessedSaveId.isSlot || _lastAccessedSaveId.index < 0)
                throw new Exception("You can not use SaveToLastAccessedSlotAsync because "
                    + "the last accessed save is not a valid slot save.");
            SaveToSlotAsync(_lastAccessedSaveId.index, title, detail, staticIconId, callback);
        }

        public void SaveToLastAccessedSlotAsync(string title, string detail, Camera camera,
            int iconWidth, int iconHeight, Action<SaveTask> callback)
        {
            if (!_lastAccessedSaveId.isSlot || _lastAccessedSaveId.index < 0)
                throw new Exception("You can not use SaveToLastAccessedSlotAsync because "
                    + "the last accessed save is not a valid slot save.");
            SaveToSlotAsync(_lastAccessedSaveId.index, title, detail, camera, iconWidth, iconHeight, callback);
        }

        /// <summary>
        /// Add a queue save, and the oldest can be replaced or deleted.
        /// </summary>
        public void SaveToQueueAsync(SaveDescription description, Action<SaveTask> callback = null)
        {
            // Saving shifts array positions that UI list pointers depend on, so it is refused
            // during UI mode.
            if (_uiMode != UIMode.None)
                throw new Exception("SaveToQueueAsync can not be used in UI mode.");
            if (_queueSaves.Length == 0)
                throw new Exception("Can't save to queue because queue capacity is zero.");

            // Shift queue ids backward by one and reuse the oldest one.
            var id = _queueSaves[_queueSaves.Length - 1].id;
            // The last entry's id is reused, which is either an unused file or the oldest save.
            // Example: with a capacity of 3 and ids Q2,Q0,Q1 all existing, Q1 is overwritten and
            // the order becomes Q1,Q2,Q0.
            if (_queueSaves.Length > 1)
                Array.Copy(_queueSaves, 0, _queueSaves, 1, _queueSaves.Length - 1);
            _queueSaves[0].id = id;
            _queueSaves[0].exists = true;  // We'll save to this file, so it exists at this moment.
            // Once the queue is full, the count stays at capacity because the oldest save is
            // replaced.
            queueCount = Mathf.Min(queueCount + 1, _queueSaves.Length);
            saveSystem.SaveAsync(GetFullPath(id.fileName), gameSave, description, true, callback);
            // The last accessed id changes before the save task has completed.
            SetLastAccessedSaveId(id);
        }

        public void SaveToQueueAsync(string title, string detail, string staticIconId, Action<SaveTask> callback)
        {
            SaveDescription description = new SaveDescription
            {
                timestamp = DateTime.Now,
                title = title,
                detail = detail,
                staticIconId = staticIconId,
            };
            SaveToQueueAsync(description, callback);
        }

        public void SaveToQueueAsync(string title, string detail, Camera camera,
            int iconWidth, int iconHeight, Action<SaveTask> callback)
        {
            SaveDescription description = new SaveDescription
            {
                timestamp = DateTime.Now,
                title = title,
                detail = detail
            };
            description.Capture(camera, iconWidth, iconHeight, false);
            SaveToQueueAsync(description, callback);
        }

        /// <summary>
        /// This is true while a delete is pending, and other calls wait on the save system when it
        /// is set.
        /// </summary>
        private bool _deleting;
        public void UIItemDeleteAsync(int uiIndex, Action<DeleteTask> callback)
        {
            if (_uiMode == UIMode.None)
                throw new Exception("UIItemDeleteAsync must be called in UI mode.");
            if (_deleting) saveSystem.Wait();
            _deleting = true;

            var (saves, index, uiItem) = _uiList[uiIndex];
            // Only the file of the selected entry is deleted, and the arrays are changed only if
            // the delete succeeds.
            saveSystem.DeleteAsync(GetFullPath(saves[index].id.fileName), task =>
            {
                if (task.success)
                {
                    // A slot is simply marked missing. A queue entry closes its gap and its id
                    // moves to the end as missing. Example: Q2,Q0,Q1 with Q2 deleted becomes
                    // Q0,Q1,Q2, and queueCount drops from 3 to 2.
                    var id = saves[index].id;
                    saves[index].description.Dispose();
                    if (id.isSlot)
                        saves[index].exists = false;
                    else
                    {
                        // Shift the queue ids after it forward by one and move the deleted one to last.
                        Array.Copy(_queueSaves, index + 1, _queueSaves, index, _queueSaves.Length - index - 1);
                        _queueSaves[_queueSaves.Length - 1] = new SaveInfo { id = id };
                        queueCount--;

                        // Deleted queue saves swap with others and no longer exist in manager, update their indexes to avoid incorrect update.
                        _uiList[uiIndex] = (saves, -1, uiItem);
                        for (int i = 0; i < _uiList.Count; i++)
                        {
                            var uiInfo = _uiList[i];
                            if (uiInfo.saves == _queueSaves && uiInfo.index > index)
                            {
                                uiInfo.index--;
                                _uiList[i] = uiInfo;
                            }
                        }
                    }

                    // If this is the last accessed save, we must update manager file.
                    if (id == _lastAccessedSaveId)
                    {
                        // Clearing the id rewrites the manager file, so the deleted save is no
                        // longer remembered.
                        SetLastAccessedSaveId(SaveId.invalid);
                        SetLastAccessedUIIndex(-1);
                    }

                    uiItem.SetExistence(false, id.isSlot);
                }
                // The flag is cleared whether or not the delete succeeded.
                _deleting = false;
                callback?.Invoke(task);
            });
        }
    }
}
