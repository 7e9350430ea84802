/*
 * Stores key–value settings and queued transfer payloads in one SQLite file. Every public method
 * holds the connection's lock for a single call, so each call is atomic on its own, but a
 * GetNonMDTTransfer followed by DeleteNonMDTTransfer is not.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace Observations
{
    /// <summary>
    /// The app's own SQLite file: settings, and the non-MDT transfers still to be sent. One
    /// connection, used under its lock, since transfer tasks call in from other threads.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// The connection is opened when the class is first used. sqlite-net's CreateTable adds a
        /// missing table and keeps an existing one with its rows.
        /// </summary>
        static readonly SQLiteConnection db = Utils.Platform.GetDatabaseConnection("Observations.db3", conn =>
        {
            conn.CreateTable<Setting>();
            conn.CreateTable<NonMDTTransfer>();
        });

        class Setting
        {
            [PrimaryKey]
            public string Name { get; set; }
            public string Value { get; set; }
        }

        public class NonMDTTransfer
        {
            [PrimaryKey]
            public Guid Id { get; set; }
            public byte[] Data { get; set; }
            public string ServiceURL { get; set; }
        }

        public static string GetSetting(string name)
        {
            // Find looks up by primary key and gives null when there is no row, so an unknown
            // setting name returns null.
            lock (db) return db.Find<Setting>(name)?.Value;
        }

        public static void SetSetting(string name, string value)
        {
            // A second write with the same Name replaces the earlier row instead of failing.
            lock (db) db.InsertOrReplace(new Setting { Name = name, Value = value });
        }

        public static List<NonMDTTransfer> GetNonMDTTransfers()
        {
            lock (db) return db.Table<NonMDTTransfer>().ToList();
        }

        public static NonMDTTransfer GetNonMDTTransfer(Guid id)
        {
            lock (db) return db.Find<NonMDTTransfer>(id);
        }

        public static void AddNonMDTTransfer(NonMDTTransfer transfer)
        {
            // A plain Insert, so adding a transfer whose Id is already stored breaks the primary
            // key and throws.
            lock (db) db.Insert(transfer);
        }

        public static void DeleteNonMDTTransfer(Guid id)
        {
            // Deleting an id that is not stored removes nothing.
            lock (db) db.Delete<NonMDTTransfer>(id);
        }
    }
}
