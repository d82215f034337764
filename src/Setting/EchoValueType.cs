namespace CaoProv.EchonetLite.Setting
{
    /// <summary>
    /// プロパティのデータ形式を定義
    /// </summary>
    public enum EchoValueType
    {
        /// <summary> 符号なし8ビット整数 </summary>
        UI1,
        /// <summary> 真偽値 </summary>
        BOOL,
        /// <summary> 符号付き8ビット整数 </summary>
        I1,
        /// <summary> 符号なし16ビット整数 </summary>
        UI2,
        /// <summary> 符号付き16ビット整数 </summary>
        I2,
        /// <summary> 符号なし32ビット整数 </summary>
        UI4,
        /// <summary> 符号付き32ビット整数 </summary>
        I4,
        /// <summary> 符号なし64ビット整数 </summary>
        UI8,
        /// <summary> 符号付64ビット整数 </summary>
        I8,
        /// <summary> ECHONET Lite オブジェクト指定コード </summary>
        ObjectCode,
        /// <summary> 文字列 </summary>
        String,
        /// <summary> 年月日 </summary>
        Date,
        /// <summary> 時分 </summary>
        Time,
        /// <summary> 16ビット・カウンタ値単位の経過時間 </summary>
        Elapsed,
        /// <summary> Get_Map、Set_Map、Inf_Map形式 </summary>
        PropertyMap
    }
}
