namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>The ERP's hotel data that payment may charge to; the pharmacy till reads none of it.</summary>
public sealed class AccessErpHotelReader
{
    public AccessErpHotelReader(ZenvitorErpConfiguration configuration)
    {
    }
}
