namespace CaoProv.EchonetLite.Protocol
{
    /// <summary>
    /// プロパティが変更されたときのイベントハンドラです。
    /// </summary>
    /// <param name="sender">イベントの送信元です。</param>
    /// <param name="e">変更されたデバイス、プロパティコード、値が設定されます。</param>
    delegate void PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e);
}
