/*
 * Round-trips three kinds of save through SaveSystem: a text save, and binary and JSON saves of a
 * serialisable class. Each test saves to a file in a random temporary folder and loads it into a
 * new instance without waiting in between. That works because the worker runs tasks in the order
 * they were queued. The JSON test also parses the file on disk to check the stored format. Dispose
 * deletes the folder after each test.
 */
using System;
using System.IO;
using System.Text.Json;
using Xunit;

namespace UnityExtensions.Save.Tests
{
    public class SaveKindTests : IDisposable
    {
        /// <summary>
        /// The data class uses public fields, so any serialiser used here has to include fields.
        /// </summary>
        [Serializable]
        public class Hero
        {
            public string name;
            public int level;
        }

        private class NoteSave : TextSave
        {
            public string note;
            protected override void Record(StreamWriter writer) => writer.Write(note);
            protected override void Restore(StreamReader reader) => note = reader.ReadToEnd();
            public override void Reset() => note = null;
        }

        private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly SaveSystem _system = new SaveSystem();

        public void Dispose()
        {
            if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
        }

        /// <summary>
        /// Save, then load into a new save with no wait between: the load gets what was saved.
        /// </summary>
        private T SaveAndLoad<T>(T save, T loaded, string fileName) where T : ISave
        {
            // The callbacks set these flags. They are only read after Wait has run both callbacks.
            bool saved = false, restored = false;
            _system.SaveAsync(Path.Combine(_directory, fileName), save, task => saved = task.success);
            // The load is queued right behind the save and the tasks run in order, so it reads the
            // bytes just written.
            _system.LoadAsync(Path.Combine(_directory, fileName), loaded, false, task => restored = task.success);
            _system.Wait();
            Assert.True(saved && restored);
            return loaded;
        }

        [Fact]
        public void TextSaveLoadsBack()
        {
            // The newline and the non-ASCII letters check that the text is written and read back
            // with the same encoding.
            var save = new NoteSave { note = "Dragon at the gate\nëœ" };
            Assert.Equal(save.note, SaveAndLoad(save, new NoteSave(), "note").note);
        }

        [Fact]
        public void SerializableBinarySaveLoadsBack()
        {
            var save = new SerializableBinarySave<Hero>();
            // Reset comes before the fields are filled in. The test relies on it leaving a data
            // object to write to.
            save.Reset();
            save.data.name = "Ada";
            save.data.level = 3;

            // Assigning the save to a Hero relies on a conversion from the save to its data.
            Hero loaded = SaveAndLoad(save, new SerializableBinarySave<Hero>(), "hero.bin");
            Assert.Equal(("Ada", 3), (loaded.name, loaded.level));
        }

        [Fact]
        public void SerializableJsonSaveLoadsBackFromAJsonFile()
        {
            var save = new SerializableJsonSave<Hero>();
            save.Reset();
            save.data.name = "Ada";
            save.data.level = 3;

            Hero loaded = SaveAndLoad(save, new SerializableJsonSave<Hero>(), "hero.json");
            Assert.Equal(("Ada", 3), (loaded.name, loaded.level));
            // This checks the stored file itself: it must parse as JSON and hold level as a
            // property.
            using (var json = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(_directory, "hero.json"))))
                Assert.Equal(3, json.RootElement.GetProperty("level").GetInt32());
        }
    }
}
