/*
 * Runs a console demo of a game save kept in numbered slots plus a short queue of automatic saves.
 * HeroSave writes the hero's name and level, and ConsoleUIItem prints each menu entry it is given.
 * Main first tries to continue from the last accessed save. If one was found, it lists the
 * previous run's saves. It then makes one slot save and two queue saves, lists everything again
 * and loads the second entry. Each asynchronous call is followed by Wait() or an Update() loop, so
 * the results are printed in order.
 */
using System;
using System.IO;
using UnityExtensions.Save;

namespace Example
{
    /// <summary>
    /// The game's save: a hero's name and level.
    /// </summary>
    class HeroSave : BinarySave
    {
        public string name;
        public int level;

        /// <summary>
        /// Record and Restore must agree field by field: a length-prefixed string and then a 4-byte
        /// int. Reordering either method makes existing files unreadable.
        /// </summary>
        protected override void Record(BinaryWriter writer)
        {
            writer.Write(name);
            writer.Write(level);
        }

        protected override void Restore(BinaryReader reader)
        {
            name = reader.ReadString();
            level = reader.ReadInt32();
        }

        /// <summary>
        /// These are the values the hero gets when a load made with autoReset fails. On a first run
        /// this prints "Continue: False, New hero level 1".
        /// </summary>
        public override void Reset()
        {
            name = "New hero";
            level = 1;
        }
    }

    /// <summary>
    /// A menu item that prints what it is told.
    /// </summary>
    class ConsoleUIItem : MultiSaveManager.IUIItem
    {
        private readonly int _index;

        public ConsoleUIItem(int index) => _index = index;

        public void SetExistence(bool existing, bool isSlot) =>
            Console.WriteLine($"[{_index}] {(isSlot ? "slot" : "queue")} {(existing ? "saved" : "empty")}");

        public void SetLastAccessed(bool isLastAccessed)
        {
            if (isLastAccessed) Console.WriteLine($"[{_index}] last accessed");
        }

        public void SetDescription(SaveDescription description) =>
            Console.WriteLine($"[{_index}] {description.title} - {description.detail} ({description.timestamp:T})");

        public void Dispose() { }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var saveSystem = new SaveSystem();
            var hero = new HeroSave();
            // The save folder comes from the first argument, or is "saves" when no argument is
            // given.
            var manager = new MultiSaveManager(saveSystem, hero, args.Length > 0 ? args[0] : "saves", 3, 2);

            // The load is queued from inside Initialize's callback, so it runs only after the
            // manager has finished its own startup tasks.
            manager.Initialize(() => manager.LoadLastAccessedAsync(true, task =>
                Console.WriteLine($"Continue: {task.success}, {hero.name} level {hero.level}")));
            // Wait keeps going while callbacks add tasks, so it also covers the load that was
            // queued from Initialize's callback.
            saveSystem.Wait();
            if (manager.hasLastAccessedRecord)
            {
                Console.WriteLine("Saves of the last run:");
                // The Wait after this lets the items receive their descriptions before EndUIMode
                // disposes them.
                manager.BeginUIMode(MultiSaveManager.UIMode.AllInOneQueue, index => new ConsoleUIItem(index));
                saveSystem.Wait();
                manager.EndUIMode();
            }

            hero.name = "Ada";
            hero.level++;
            // On a first run the hero is level 2 here. The two queue saves that follow record
            // levels 3 and 4.
            manager.SaveToSlotAsync(0, "Slot save", $"{hero.name} level {hero.level}", "hero", null);
            saveSystem.Wait();
            for (int i = 0; i < 2; i++)
            {
                hero.level++;
                // hasTask stays true until the callback has run, so this loop calls Update() until
                // the save has fully finished.
                manager.SaveToQueueAsync("Auto save", $"{hero.name} level {hero.level}", "hero", null);
                while (manager.hasTask) saveSystem.Update();  // A game calls Update() once a frame.
            }

            Console.WriteLine("Saves:");
            manager.BeginUIMode(MultiSaveManager.UIMode.AllInOneQueue, index => new ConsoleUIItem(index));
            saveSystem.Wait();
            // The all-in-one list is ordered newest first. On a first run it holds Q4, Q3 and S2,
            // so item 1 loads level 3.
            manager.UIItemLoadAsync(1, false, task =>
                Console.WriteLine($"Loaded item 1: {task.success}, {hero.name} level {hero.level}"));
            saveSystem.Wait();
            manager.EndUIMode();
        }
    }
}
