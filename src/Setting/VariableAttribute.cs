namespace CaoProv.EchonetLite.Setting
{
    /// <summary>
    /// アクセス属性を定義
    /// </summary>
    public enum VariableAttribute
    {
        /// <summary> Read/Write アクセス可 </summary>
        ReadWrite,
        /// <summary> ReadOnlyアクセス </summary>
        ReadOnly,
        /// <summary> WriteOnlyアクセス </summary>
        WriteOnly,
        /// <summary> 状変時INFアドレス情報</summary>
        /// <remarks>1つのプロパティがControlとStatusを持つように設計する場合に使用する</remarks>
        InformationOnly
    }
}
