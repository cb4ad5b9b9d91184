/*
 * Status values for the KDS, listed from Pendente to Cancelado.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public enum KdsStatus
{
    Pendente,
    Preparacao,
    Pronto,
    Entregue,
    Concluido,
    Cancelado
}
