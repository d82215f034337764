namespace CaoProv.EchonetLite.Protocol
{
    /// <summary>
    /// ESV ECHONETサービスの内容を指定します。
    /// </summary>
    public enum ServiceCode : byte
    {
        #region 要求
        /// <summary>プロパティ設定要求（応答・不可応答）</summary>
        SetI = 0x60,
        /// <summary>プロパティ設定要求（不可応答必要）</summary>
        SetC = 0x61,
        /// <summary>プロパティ値読み出し要求</summary>
        Get = 0x62,
        /// <summary>プロパティ値通知要求</summary>
        INF_REQ = 0x63,
        /// <summary>プロパティ値設定・読み出し要求</summary>
        SetGet = 0x6E,
        #endregion
        #region 要求不可応答
        /// <summary>プロパティ値書き込み要求不可応答</summary>
        SetI_SNA = 0x50,
        /// <summary>プロパティ値書き込み要求不可応答（不可応答必要）</summary>
        SetC_SNA = 0x51,
        /// <summary>プロパティ値読み出し要求不可応答</summary>
        Get_SNA = 0x52,
        /// <summary>プロパティ値通知要求不可応答</summary>
        INF_SNA = 0x53,
        /// <summary>プロパティ値書き込み・読み出し要求不可応答</summary>
        SetGet_SNA = 0x5E,
        #endregion
        #region 要求応答
        /// <summary>プロパティ値書き込み応答</summary>
        Set_Res = 0x71,
        /// <summary>プロパティ値読み出し応答</summary>
        Get_Res = 0x72,
        /// <summary>プロパティ値通知</summary>
        INF = 0x73,
        /// <summary>プロパティ値通知（応答必要）</summary>
        INFC = 0x74,
        /// <summary>プロパティ値通知応答</summary>
        INFC_Res = 0x7A,
        /// <summary>プロパティ値書き込み・読み出し応答</summary>
        SetGet_Res = 0x7E,
        #endregion
    }
}
