/*
 * Defines option sets for opening an SQLite connection and creating tables, plus table creation
 * results and kinds of table change. The two Flags enums combine by bitwise OR, e.g. ReadWrite |
 * Create gives 6.
 */
using System;

namespace SQLite
{
    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadOnly = 1,
        ReadWrite = 2,
        Create = 4,
        NoMutex = 0x8000,
        FullMutex = 0x10000,
        SharedCache = 0x20000,
        PrivateCache = 0x40000,
        ProtectionComplete = 0x00100000,
        ProtectionCompleteUnlessOpen = 0x00200000,
        /// <summary>
        /// This value is 0x100000 | 0x200000, so a HasFlag test for either of the two values above
        /// also matches it.
        /// </summary>
        ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
        ProtectionNone = 0x00400000
    }

    [Flags]
    public enum CreateFlags
    {
        None = 0,
        ImplicitPK = 0x1,
        ImplicitIndex = 0x2,
        /// <summary>
        /// AllImplicit is ImplicitPK | ImplicitIndex, 1 | 2 = 3.
        /// </summary>
        AllImplicit = 0x3,
        AutoIncPK = 0x4,
        FullTextSearch3 = 0x100,
        FullTextSearch4 = 0x200
    }

    public enum CreateTableResult
    {
        Created,
        Migrated
    }

    public enum NotifyTableChangedAction
    {
        Insert,
        Update,
        Delete,
    }
}
