namespace LameBT.Supports.BthConstants
{
    /// <summary>
    /// States of one L2CAP channel
    /// </summary>
    internal enum L2capState
    {
        CLOSED,
        WAIT_CONNECT_RSP,
        WAIT_CONFIG,
        WAIT_SEND_CONFIG,
        WAIT_CONFIG_REQ_RSP,
        WAIT_CONFIG_REQ,
        WAIT_CONFIG_RSP,
        OPEN,
        WAIT_DISCONNECT
    }

    /// <summary>
    /// Events that drive the L2CAP state machine
    /// </summary>
    internal enum L2capEvent
    {
        OpenChannel_Req,
        ConfigureChannel_Req,
        SendData_Req,
        CloseChannel_Req,
        L2CAP_ConnectRsp,
        L2CAP_ConfigReq,
        L2CAP_ConfigRsp,
        L2CAP_DisconnectReq,
        L2CAP_DisconnectRsp,
        L2CAP_Data
    }

    /// <summary>
    /// L2CAP configuration option types
    /// </summary>
    internal enum L2capOption : byte
    {
        Mtu = 0x01,
        FlushTimeout = 0x02,
        QosFlowSpecifications = 0x03,
        RetransmissionFlowControlMode = 0x04
    }

    /// <summary>
    /// States of RFCOMM control and user channels
    /// </summary>
    internal enum RfcommState
    {
        CLOSED,
        WAIT_SABM_RSP,
        WAIT_PN_RSP,
        WAIT_MS,
        WAIT_MS_REQ_RSP,
        WAIT_MS_REQ,
        WAIT_MS_RSP,
        WAIT_SEND_MS,
        WAIT_MS_COMPLETE,
        OPEN,
        WAIT_DISC
    }

    /// <summary>
    /// Events that drive the RFCOMM state machines
    /// </summary>
    internal enum RfcommEvent
    {
        SendSABM_Req,
        SendPN_Req,
        SendMS_Req,
        SendDISC_Req,
        SABM_Req,
        UA,
        DM,
        DISC_Req,
        Data_Req,
        PN_Req,
        PN_Rsp,
        MS_Req,
        MS_Rsp,
        MS_Complete
    }
}
