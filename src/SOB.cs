/*
 * Holds the settings of one named connection, namely its name, session, guid, status, database
 * name and connection string, and owns a DbHelperSQL created in each constructor. Setting
 * ConnString also writes the value into that helper's ConnectionString, so the two stay equal as
 * long as the string is changed only through the property.
 */
using System;
namespace BRABENOR.DBUtility
{
    /// <summary>
    /// 数据类
    /// </summary>
    public  class SOB
    {
        #region 设置属性

        private string _userSession;

        /// <summary>
        ///会话ID
        /// </summary>
        public string UserSession
        {
            get { return _userSession; }
            set { _userSession = value; }
        }
        private string _guid;
        public string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }


        private string _sobName;

        /// <summary>
        ///名称
        /// </summary>
        public string SobName
        {
            get { return _sobName; }
            set { _sobName = value; }
        }
        private string _connString;

        /// <summary>
        ///根据数据库编号查询出来的连接字符串
        /// </summary>
        public string ConnString
        {
            get { return _connString; }
            set { 
                // The helper is written first, so if its setter throws, _connString keeps its old
                // value. This line depends on the helper having been created in the constructor.
                this.DbHelperSQL.ConnectionString=value;
                _connString = value; 
            }
        }
        private string _status;

        /// <summary>
        ///状态；是否启用
        /// </summary>
        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }
        private string _DataBaseName;

        /// <summary>
        ///数据库名称
        /// </summary>
        public string DataBaseName
        {
            get { return _DataBaseName; }
            set { _DataBaseName = value; }
        }
        private DbHelperSQL _dbHelperSQL;

        /// <summary>
        /// DbHelperSQL帮助类
        /// </summary>
         public DbHelperSQL DbHelperSQL
         {
             get { return _dbHelperSQL; }
         }
        #endregion

        #region "设置构造函数"
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public SOB()
        {
            _dbHelperSQL = new DbHelperSQL();
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="sobName">连接名称</param>
        /// <param name="connString">连接字符串</param>
        public SOB(string sobName,string connString) {
            // Must run before ConnString is assigned below, because that setter writes into this
            // helper.
            _dbHelperSQL = new DbHelperSQL();
            this._sobName = sobName;
            // Assigned through the property rather than the field so that the helper receives the
            // string too, whereas the name above is written straight to its field.
            this.ConnString = connString;
        }
        #endregion
    }
}
