namespace WebSocketSharp { }
