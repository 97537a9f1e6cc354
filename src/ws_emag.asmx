<%@ WebService Language="C#" Class="norrirel.ws_emag" %>
