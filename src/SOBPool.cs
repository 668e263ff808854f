using System;
using System.Collections;
using System.Collections.Generic;
namespace BRABENOR.DBUtility
{
    /// <summary>
    /// sob的pool
    /// </summary>
    public class SOBPool : IEnumerable
    {
        #region        字段定义
        /// <summary>
        /// Kept only on the pool. Nothing here copies it into the SOB entries, and each entry
        /// carries its own ConnString.
        /// </summary>
        string _connectionString;//默认的ConnectionString
        /// <summary>
        /// Entries stay in insertion order. Add does not check names, so duplicate names can exist,
        /// and name lookups then find only the first.
        /// </summary>
        private List<SOB> items;
        #endregion

        #region        属性定义

        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }
        #endregion

        #region        构造函数
        /// <summary>
        /// 默认构造
        /// </summary>
        public SOBPool()
        {
            items = new List<SOB>();
        }

        #endregion

        #region        方法定义

        public void Add(SOB sob)
        {
            items.Add(sob);
        }
        public void Modify(SOB sob)
        {
            int i = IndexOf(sob);
            if (i >= 0)
            {
                items[i] = sob;
            }
        }
        public int Count
        {
            get { return items.Count; }
        }
        /// <summary>
        /// Matching is by SobName, so this removes the first entry with that name, which need not
        /// be the instance passed in.
        /// </summary>
        public void Remove(SOB sob)
        {
            int i = IndexOf(sob);
            if (i >= 0)
                items.RemoveAt(i);
        }

        /// <summary>
        /// Removes the SOBs with the specified name from the collection
        /// </summary>
        /// <param name="sobName">Name of the SOB</param>
        public void RemoveSOB(string sobName)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (items[i].SobName == sobName)
                {
                    items.RemoveAt(i);
                    i--;
                }
            }
        }
        /// <summary>
        /// Checks to see if the SOBPool contains the specified sobName.
        /// </summary>
        /// <param name="sobName">The sobName.</param>
        /// <returns><c>True</c> if the SOBPool contains the specified
        /// sobName, otherwise <c>False</c>.</returns>
        public bool Contains(string sobName)
        {
            if (IndexOf(sobName) >= 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Checks to see if the SOBPool contains the specified SOB.
        /// </summary>
        /// <param name="SOB">The SOB to search for.</param>
        /// <returns><c>True</c> if the SOBPool contains the specified
        /// SOB, otherwise <c>False</c>.</returns>
        public bool Contains(SOB sob)
        {
            if (IndexOf(sob) >= 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// The index of the specified sobName.
        /// </summary>
        /// <param name="sobName">The sobName to find.</param>
        /// <returns>The index of the SOB within the SOBPool
        /// or -1 if a SOB with the specified sobName was not found.</returns>
        public int IndexOf(string sobName)
        {
            // The == comparison is ordinal and case-sensitive. A null sobName matches an entry
            // whose SobName is null.
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].SobName == sobName)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The index of the specified SOB.
        /// </summary>
        /// <param name="SOB">The SOB to find.</param>
        /// <returns>The index of the SOB within the SOBPool
        /// or -1 if a SOB of the specified type was not found.</returns>
        public int IndexOf(SOB sob)
        {
            // Throws NullReferenceException when sob is null.
            return IndexOf(sob.SobName);
        }
        public void Clear()
        {
            int iCount = items.Count;
            // Walking backwards means each RemoveAt leaves the indices still to visit unchanged.
            for (int i = iCount - 1; i >= 0; i--)
            {
                items.RemoveAt(i);
            }
            items.Clear();
        }
        public SOB this[string sobName]
        {
            get
            {
                // Returns null when no entry has the name, unlike the int indexer, which throws
                // ArgumentOutOfRangeException.
                int iIndex = IndexOf(sobName);
                if (iIndex >= 0)

                    return this[iIndex];
                return null;
            }
        }
        public SOB this[int index]
        {
            get { return items[index]; }
        }
        #endregion

        IEnumerator IEnumerable.GetEnumerator()
        {
            // This is the List enumerator, so adding or removing entries during a foreach throws
            // InvalidOperationException.
            return items.GetEnumerator();
        }
    }
}
