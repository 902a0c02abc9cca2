using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Galvira.SmartCard;

namespace Tests
{
    /// <summary>
    /// The stand-in reader (stubs/winscard) with a card file of the test's own, a registry folder
    /// of its own, and the terminal manager started on that registry as a program starts it.
    /// </summary>
    sealed class VirtualReader : IDisposable
    {
        public const string NAME = "Galvira Virtual Reader 0";
        public readonly string CardFile = Path.Combine(Temp.Dir(), "card.txt");
        public CardTerminalRegistry Registry;

        public VirtualReader(string sCard)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp.Dir());
            Environment.SetEnvironmentVariable("WINSCARD_READER", NAME);
            Environment.SetEnvironmentVariable("WINSCARD_CARD", CardFile);
            if (sCard != null)
                Insert(sCard);
        }

        /// <summary>A card file shipped with the example.</summary>
        public static string ShippedCard(string sName)
        {
            string sDir = Path.GetDirectoryName(typeof(VirtualReader).Assembly.Location);
            return File.ReadAllText(Path.Combine(sDir, "../../../../examples/CardExample/cards", sName));
        }

        public void Insert(string sCard)
        {
            File.WriteAllText(CardFile, sCard);
        }

        public void Remove()
        {
            File.Delete(CardFile);
        }

        /// <summary>Registers the PC/SC readers, starts the manager and returns the reader's slot.</summary>
        public CardTerminalSlot Start()
        {
            Registry = new CardTerminalRegistry(true);
            Registry.AutoRegisterPcSc();
            CardTerminalManager.Singleton.Startup(Registry);
            return CardTerminalManager.Singleton.Slots[0];
        }

        /// <summary>Starts the manager and acquires the card once the slot sees it.</summary>
        public CardHandle Acquire(CardTypes nTypes = CardTypes.ProcessorCards)
        {
            CardTerminalSlot aSlot = Start();
            WaitFor(() => aSlot.State == CardTerminalSlotState.Inserted);
            CardActivationResult nResult;
            CardHandle aHandle = aSlot.AcquireCard(nTypes, out nResult);
            if (nResult != CardActivationResult.Success)
                throw new InvalidOperationException(nResult.ToString());
            return aHandle;
        }

        public static void WaitFor(Func<bool> aCondition)
        {
            Stopwatch aWatch = Stopwatch.StartNew();
            while (!aCondition())
            {
                if (aWatch.ElapsedMilliseconds > 5000)
                    throw new TimeoutException();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            CardTerminalManager.Singleton.Shutdown();
        }
    }
}
