/*
 * Registers the Player contract, serializes one Player holding a score list and a nested friend,
 * and prints the byte count and the bytes in hex. It then reads the bytes back from index 0 and
 * prints each member. Registration has to come first, because serializing or reading an
 * unregistered type throws.
 */
using System;
using System.Collections.Generic;
using CALTAVIA.ProtoEx;
using FF.Common;

namespace CALTAVIA.ProtoEx.Example
{
    [ProtoExContract(1)]
    public class Player
    {
        [ProtoExField(1)] public int Id;
        [ProtoExField(2)] public string Name;
        [ProtoExField(3)] public List<int> Scores;
        [ProtoExField(4)] public Player Friend;
    }

    public static class Program
    {
        public static void Main()
        {
            MessageMapping.RegistType(typeof(Player));

            var player = new Player() {
                Id = 150,
                Name = "Ann",
                Scores = new List<int>() { 10, 20, 300 },
                Friend = new Player() { Id = 2, Name = "Bob" }
            };
            BytesList data = null;
            // Passing a null list lets Serialize supply one, and the returned size equals that
            // list's Count.
            var size = ProtoEx.Serialize(player, ref data);
            var bytes = data.ToArray();
            Console.WriteLine(size + " bytes: " + BitConverter.ToString(bytes));

            Player read;
            ProtoEx.Deserialize(bytes, 0, out read);
            Console.WriteLine("Id: " + read.Id);
            Console.WriteLine("Name: " + read.Name);
            Console.WriteLine("Scores: " + string.Join(", ", read.Scores));
            Console.WriteLine("Friend: " + read.Friend.Id + " " + read.Friend.Name);
        }
    }
}
