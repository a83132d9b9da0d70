namespace BRIVERIA.Galteno {
	public class WebSocketTicket {
		public readonly string Ticket;

		public readonly string Code;

		public WebSocketTicket(string ticket, string code) {
			Ticket = ticket;
			Code = code;
		}
	}
}
