/*
 * Tests MultiSaveManager against a fresh temporary folder, set up for 3 slots and a queue of 2
 * saves. Start builds a new SaveSystem, save and manager and waits for initialisation. Calling
 * Start again over the same folder acts like restarting the game. The helpers save with the level
 * as the detail text and open menus whose recording items are joined into short strings such as
 * "S4*,-,Q3". They also load entries and report the level that was restored. Dispose deletes the
 * folder when the test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;
using UIMode = UnityExtensions.Save.MultiSaveManager.UIMode;

namespace UnityExtensions.Save.Tests
{
    public class MultiSaveManagerTests : IDisposable
    {
        /// <summary>
        /// Reset sets -1 so that tests can tell a reset apart from a loaded level or the 0 that
        /// LoadItem sets first.
        /// </summary>
        private class GameSave : BinarySave
        {
            public int level;
            protected override void Record(BinaryWriter writer) => writer.Write(level);
            protected override void Restore(BinaryReader reader) => level = reader.ReadInt32();
            public override void Reset() => level = -1;
        }

        private class UIItem : MultiSaveManager.IUIItem
        {
            public bool existing, isSlot, lastAccessed, disposed;
            public SaveDescription description;
            public void SetExistence(bool existing, bool isSlot) => (this.existing, this.isSlot) = (existing, isSlot);
            public void SetLastAccessed(bool isLastAccessed) => lastAccessed = isLastAccessed;
            public void SetDescription(SaveDescription description) => this.description = description;
            public void Dispose() => disposed = true;

            // "S4*": an existing slot whose detail is 4, marked last accessed; "-": empty.
            public override string ToString() =>
                existing ? (isSlot ? "S" : "Q") + description.detail + (lastAccessed ? "*" : "") : "-";
        }

        /// <summary>
        /// A random name keeps each test's files separate from every other test.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private SaveSystem _system;
        private GameSave _game;
        private MultiSaveManager _manager;
        private List<UIItem> _items;

        public void Dispose()
        {
            if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
        }

        private string PathOf(string fileName) => Path.Combine(_directory, fileName);

        /// <summary>
        /// Start the game, or restart it over the same folder.
        /// </summary>
        private void Start()
        {
            _system = new SaveSystem();
            _game = new GameSave();
            // The tests show 3 slots: SlotsAndQueue menus list three slot entries before the
            // queue. They show a queue of 2: queueCount stops at 2 after three queue saves.
            _manager = new MultiSaveManager(_system, _game, _directory, 3, 2);
            _manager.Initialize(null);
            _system.Wait();
        }

        private void SaveToSlot(int slot, int level)
        {
            _game.level = level;
            // The level is used as the detail text, so ToString shows which level each entry
            // holds.
            _manager.SaveToSlotAsync(slot, "slot", level.ToString(), null, null);
            _system.Wait();
        }

        /// <summary>
        /// Save to the queue and call Update() frame by frame, as a game does.
        /// </summary>
        private void SaveToQueue(int level)
        {
            _game.level = level;
            _manager.SaveToQueueAsync("queue", level.ToString(), null, null);
            // This fails the test if callbacks have not run after 5000 frames. The sleep gives the
            // worker thread time to write the file.
            for (int frame = 0; _manager.hasTask; frame++)
            {
                Assert.True(frame < 5000, "Update() never ran the callbacks.");
                Thread.Sleep(1);
                _system.Update();
            }
        }

        private string Menu(UIMode mode)
        {
            _items = new List<UIItem>();
            _manager.BeginUIMode(mode, index =>
            {
                // Checks that the manager asks for items with indices 0, 1, 2 and so on, in order.
                Assert.Equal(_items.Count, index);
                _items.Add(new UIItem());
                return _items[index];
            });
            // Waiting lets the items receive their existence and descriptions before the string is
            // built.
            _system.Wait();
            return string.Join(",", _items);
        }

        private void EndMenu()
        {
            _manager.EndUIMode();
            // EndUIMode is expected to dispose every item it asked for.
            Assert.All(_items, item => Assert.True(item.disposed));
        }

        private int LoadItem(int uiIndex)
        {
            // Zeroing the level first means the returned value can only come from the load.
            _game.level = 0;
            _manager.UIItemLoadAsync(uiIndex, false, task => Assert.True(task.success));
            _system.Wait();
            return _game.level;
        }

        private LoadTask LoadLastAccessed()
        {
            LoadTask loaded = null;
            // autoReset is true, so a failed load leaves the game at level -1.
            _manager.LoadLastAccessedAsync(true, task => loaded = task);
            _system.Wait();
            return loaded;
        }

        [Fact]
        public void SlotSaveIsRecordedAtTheCallAndLoadsBack()
        {
            Start();
            _game.level = 5;
            _manager.SaveToSlotAsync(0, "slot", null, null, null);
            _game.level = 6;
            _system.Wait();
            // Changes made after the save was requested must not appear in what loads back.
            _game.level = 7;

            Assert.True(LoadLastAccessed().success);
            Assert.Equal(5, _game.level);
        }

        [Fact]
        public void QueueReplacesItsOldestSaveAndListsNewestFirst()
        {
            Start();
            // Levels 1, 2 and 3 go into a queue of 2, so level 1 is replaced. The menu lists Q3
            // (newest and last accessed) and then Q2.
            for (int level = 1; level <= 3; level++) SaveToQueue(level);

            Assert.Equal(2, _manager.queueCount);
            Assert.Equal(2, Directory.GetFiles(_directory, "Queue?").Length);
            Assert.Equal("Q3*,Q2", Menu(UIMode.Queue));
            Assert.Equal(3, LoadItem(0));
            Assert.Equal(2, LoadItem(1));
            EndMenu();
        }

        [Fact]
        public void RestartFindsSlotsQueueOrderAndLastAccessedSave()
        {
            Start();
            SaveToSlot(1, 10);
            for (int level = 20; level <= 40; level += 10) SaveToQueue(level);
            Menu(UIMode.Queue);
            // Loading queue item 1 (level 30) makes it the last accessed save, and that must
            // survive the restart.
            LoadItem(1);
            EndMenu();

            Start();
            Assert.Equal(2, _manager.queueCount);
            Assert.True(_manager.hasLastAccessedRecord);
            Assert.True(LoadLastAccessed().success);
            Assert.Equal(30, _game.level);
            // The three slots come first, then the queue newest first. Slot 1 holds 10, and Q30
            // carries the last-accessed mark from before the restart.
            Assert.Equal("-,S10,-,Q40,Q30*", Menu(UIMode.SlotsAndQueue));
            Assert.Equal(40, LoadItem(3));
            Assert.Equal(30, LoadItem(4));
            EndMenu();
        }

        [Fact]
        public void LoadLastAccessedResetsTheGameWhenNothingOrADamagedFileIsSaved()
        {
            Start();
            _game.level = 3;
            // With nothing saved, the load fails and Reset sets the level to -1.
            Assert.False(LoadLastAccessed().success);
            Assert.Equal(-1, _game.level);

            SaveToSlot(0, 5);
            // A 1-byte slot file is too short for ReadInt32, so the restore fails and the game is
            // reset.
            File.WriteAllBytes(PathOf("Slot0"), new byte[1]);
            Assert.False(LoadLastAccessed().success);
            Assert.Equal(-1, _game.level);

            // When the manager's own file is damaged, a restart finds no last accessed record.
            File.WriteAllBytes(PathOf("Manager"), new byte[1]);
            Start();
            Assert.False(_manager.hasLastAccessedRecord);
        }

        [Fact]
        public void SaveToLastAccessedSlotIsRefusedAfterAQueueSave()
        {
            Start();
            SaveToSlot(2, 5);
            _game.level = 6;
            _manager.SaveToLastAccessedSlotAsync("again", "6", null, null);
            _system.Wait();
            Assert.Equal("-,-,S6*", Menu(UIMode.Slots));
            Assert.Equal(6, LoadItem(2));
            EndMenu();

            SaveToQueue(7);
            // After a queue save the last accessed save is not a slot, so this call is expected to
            // throw.
            Assert.ThrowsAny<Exception>(() => _manager.SaveToLastAccessedSlotAsync("again", null, null, null));
        }

        [Fact]
        public void MenuModesListTheirItemsAndMarkTheLastAccessedSave()
        {
            Start();
            SaveToSlot(1, 1);
            SaveToQueue(2);
            SaveToQueue(3);
            SaveToSlot(0, 4);

            Assert.Equal("S4*,S1,-", Menu(UIMode.Slots));
            EndMenu();
            Assert.Equal("Q3,Q2", Menu(UIMode.Queue));
            EndMenu();
            Assert.Equal("S4*,S1,-,Q3,Q2", Menu(UIMode.SlotsAndQueue));
            EndMenu();
            // All-in-one lists every save newest first: slot 0 (4), queue 3, queue 2, then slot 1
            // (1).
            Assert.Equal("S4*,Q3,Q2,S1", Menu(UIMode.AllInOneQueue));
            EndMenu();
        }

        [Fact]
        public void MenuRefusesASecondMenuAndSavesThatWouldChangeIt()
        {
            Start();
            Menu(UIMode.AllInOneQueue);
            // While a menu is open, a second menu and any save that would change the list are
            // refused.
            Assert.ThrowsAny<Exception>(() => Menu(UIMode.Slots));
            Assert.ThrowsAny<Exception>(() => _manager.SaveToQueueAsync("queue", null, null, null));
            Assert.ThrowsAny<Exception>(() => _manager.SaveToSlotAsync(0, "slot", null, null, null));
            EndMenu();
        }

        [Fact]
        public void DeleteFromMenuRemovesSlotAndQueueSaves()
        {
            Start();
            SaveToSlot(0, 1);
            SaveToQueue(2);
            SaveToQueue(3);
            Assert.Equal("S1,-,-,Q3*,Q2", Menu(UIMode.SlotsAndQueue));
            Assert.Equal(1, LoadItem(0));

            var deleted = new List<bool>();
            // UI index 3 is Q3 and index 0 is S1. The remaining queue save is expected to be
            // stored as Queue0.
            _manager.UIItemDeleteAsync(3, task => deleted.Add(task.success));
            _manager.UIItemDeleteAsync(0, task => deleted.Add(task.success));
            _system.Wait();

            Assert.Equal(new[] { true, true }, deleted);
            Assert.Equal(1, _manager.queueCount);
            Assert.Equal(new[] { PathOf("Queue0"), PathOf("Queue0.description") },
                Directory.GetFiles(_directory, "Queue*").OrderBy(f => f));
            Assert.False(File.Exists(PathOf("Slot0")));
            // Deleted entries turn into "-" in place, and Q2 stays at index 4.
            Assert.Equal("-,-,-,-,Q2", string.Join(",", _items));
            Assert.Equal(2, LoadItem(4));
            EndMenu();
        }

        [Fact]
        public void SlotsMenuShowsTheSavedDescription()
        {
            Start();
            var description = new SaveDescription
            {
                timestamp = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local),
                title = "Chapter 2",
                detail = "The tower",
                staticIconId = "tower"
            };
            _manager.SaveToSlotAsync(1, description, null);
            _system.Wait();

            Menu(UIMode.Slots);
            var shown = _items[1].description;
            // The fields are compared one by one. The timestamp must come back with the same value
            // and Kind.
            Assert.Equal((description.timestamp, description.title, description.detail, description.staticIconId),
                (shown.timestamp, shown.title, shown.detail, shown.staticIconId));
            EndMenu();
        }

        [Fact]
        public void CameraIconIsSavedWithItsSizeAndPixels()
        {
            Start();
            // The camera's background colour is expected back as the bytes 255, 128, 0 in each of
            // the 4 × 2 = 8 icon pixels.
            var camera = new Camera { backgroundColor = new Color(1, 0.5f, 0) };
            _manager.SaveToSlotAsync(0, "slot", null, camera, 4, 2, null);
            _system.Wait();
            // After the capture, the camera's target texture must be back to what it was before,
            // which here is null.
            Assert.Null(camera.targetTexture);

            Menu(UIMode.Slots);
            var icon = _items[0].description.icon;
            Assert.Equal((4, 2), (icon.width, icon.height));
            Assert.Equal(Enumerable.Repeat(new byte[] { 255, 128, 0 }, 8).SelectMany(b => b), icon.GetRawTextureData());
            EndMenu();
        }

        [Fact]
        public void SlotsAndQueueMenuSavesToTheSlotOfTheItem()
        {
            Start();
            SaveToQueue(1);
            SaveToQueue(2);
            Assert.Equal("-,-,-,Q2*,Q1", Menu(UIMode.SlotsAndQueue));

            _game.level = 5;
            // In SlotsAndQueue mode, index 1 is slot 1. The save is expected to update that item
            // and move the last-accessed mark off Q2.
            _manager.UIItemSaveToSlotAsync(1, "slot", "5", null, null);
            _system.Wait();

            Assert.Equal(new[] { PathOf("Slot1") }, Directory.GetFiles(_directory, "Slot?"));
            Assert.Equal("-,S5*,-,Q2,Q1", string.Join(",", _items));
            EndMenu();
        }
    }
}
