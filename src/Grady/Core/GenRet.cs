namespace Grady.Core
{
    /// <summary>
    /// 返回结果: the envelope { RetType, Msg, Data } of every answer
    /// </summary>
    public static class GenRet
    {
        /// <summary>
        /// 成功
        /// </summary>
        public static object Success(string msg, object data = null)
        {
            return new { RetType = "success", Msg = msg, Data = data };
        }

        /// <summary>
        /// 错误
        /// </summary>
        public static object Error(string msg, object data = null)
        {
            return new { RetType = "error", Msg = msg, Data = data };
        }

        /// <summary>
        /// 按消息返回: RetType from the message's type, Msg its text
        /// </summary>
        public static object Msg(MsgInfo msg, object data = null)
        {
            return new { RetType = msg.RetType, Msg = msg.Text, Data = data };
        }
    }

    /// <summary>
    /// 消息: the outcome of a service call. Before any Set it is an error saying that nothing was saved.
    /// </summary>
    public class MsgInfo
    {
        /// <summary>
        /// 消息类型
        /// </summary>
        public MsgType Type { get; private set; } = MsgType.Error;

        /// <summary>
        /// 消息内容
        /// </summary>
        public string Text { get; private set; } = APP.MSG_NOTHING_SAVED;

        /// <summary>
        /// 返回类型: success, error, warning or info
        /// </summary>
        public string RetType
        {
            get
            {
                switch (Type)
                {
                    case MsgType.Success: return "success";
                    case MsgType.Warning: return "warning";
                    case MsgType.Info: return "info";
                    default: return "error";
                }
            }
        }

        /// <summary>
        /// 设置消息
        /// </summary>
        public MsgInfo Set(MsgType type, string text)
        {
            Type = type;
            Text = text;
            return this;
        }
    }

    /// <summary>
    /// 消息类型, with every spelling in use
    /// </summary>
    public enum MsgType
    {
        Success = 1, SUCCESS = Success, success = Success, MsgOK = Success, OK = Success,
        Error = 2, ERROR = Error, MsgError = Error,
        Warning = 3, WARNING = Warning, Alert = Warning,
        Info = 4, INFO = Info, Information = Info, DEFAULT = Info
    }

    /// <summary>
    /// 操作类型 of an edited row, with every spelling in use
    /// </summary>
    public enum OptType
    {
        Insert = 1, Add = Insert, INSERT = Insert, Inserted = Insert, inserted = Insert, New = Insert, BlankAdd = Insert, Save = Insert,
        Update = 2, UPDATE = Update, Updated = Update, updated = Update,
        Delete = 3, DELETE = Delete, Deleted = Delete, deleted = Delete
    }

    /// <summary>
    /// 系统消息
    /// </summary>
    public static class APP
    {
        public const string MSG_SAVE_SUCCESS = "保存成功";
        public const string MSG_SAVE_ERROR = "保存失败";
        public const string MSG_NOTHING_SAVED = "没有保存任何数据";
    }
}
