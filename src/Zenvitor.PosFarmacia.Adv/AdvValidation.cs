/*
 * Checks reservation and claim requests before they are sent, throwing InvalidDataException with a
 * Portuguese message at the first rule that fails; returning normally means the value passed.
 * Reservation and Claim are the entry points. Each runs Identity, then its header fields, then
 * Diagnosis and Lines, and all of these are built from the small Text, OneOf, Date and Amount
 * checks. Lines changes its amount and date rules according to the eligibility and update flags:
 * Reservation always passes eligibility true, while Claim passes the update flag its caller gives
 * it.
 */
using System.Net.Mail;
using System.Text.RegularExpressions;
namespace Zenvitor.PosFarmacia.Adv;
internal static class AdvValidation
{
 /// <summary>
 /// Rejects null, blank or whitespace-only values, values longer than max, and any control
 /// character such as a tab or a newline.
 /// </summary>
 public static void Text(string? value,string field,int max){if(string.IsNullOrWhiteSpace(value)||value.Length>max||value.Any(char.IsControl))throw new InvalidDataException($"{field}: valor obrigatório, até {max} caracteres, sem caracteres de controlo.");}
 /// <summary>
 /// Null or empty values are skipped, but a value made only of spaces is non-empty and still fails
 /// Text.
 /// </summary>
 public static void Optional(string? value,string field,int max){if(value is not null&&value.Length>0)Text(value,field,max);}
 /// <summary>
 /// Matching is ordinal, so it is case-sensitive: "s" does not match "S".
 /// </summary>
 public static void OneOf(string value,string field,IEnumerable<string>values){if(!values.Contains(value,StringComparer.Ordinal))throw new InvalidDataException(field+": código inválido.");}
 /// <summary>
 /// Requires an absolute https URI with no user-info part and no fragment, and returns the parsed
 /// Uri so callers need not parse it again.
 /// </summary>
 public static Uri Https(string endpoint,string field){if(!Uri.TryCreate(endpoint,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||!string.IsNullOrEmpty(uri.UserInfo)||!string.IsNullOrEmpty(uri.Fragment))throw new InvalidDataException(field+": indique um endereço HTTPS válido sem credenciais na URL.");return uri;}
 /// <summary>
 /// Text runs first, so control characters are already rejected before the regex; `$` in .NET would
 /// otherwise also accept a single trailing newline. "AO123-4" passes, while "AO-4" and "ao123-4"
 /// fail.
 /// </summary>
 public static void LocalCode(string value){Text(value,"Código do local ADV",30);if(!Regex.IsMatch(value,"^AO[0-9]+-[0-9]+$"))throw new InvalidDataException("O local ADV deve usar AO + NIF do prestador + hífen + número do local.");}
 public static void Identity(string payer,string member,string local){Text(payer,"Código da seguradora",30);Text(member,"Número do beneficiário",30);LocalCode(local);}
 /// <summary>
 /// A null value fails the parse, so callers can pass null on purpose to throw with their own field
 /// name.
 /// </summary>
 public static void Date(string? value,string field){if(!DateTime.TryParseExact(value,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _))throw new InvalidDataException(field+": data obrigatória no formato AAAA-MM-DD.");}
 /// <summary>
 /// Accepts amounts from 0 up to, but not including, 10^10 with at most 12 decimal places, then
 /// checks the currency against a fixed list.
 /// </summary>
 public static void Amount(AdvAmount? amount,string field){if(amount is null||amount.Value<0||amount.Value>=10000000000m||decimal.Round(amount.Value,12)!=amount.Value)throw new InvalidDataException(field+": montante inválido.");OneOf(amount.Currency,"Moeda",new[]{"AOA","EUR","USD","NAD","ZAR"});}
 /// <summary>
 /// Requires at least one diagnosis; each one needs a unique sequence from 1 to 99, a known type
 /// and classification, and at least one valid date.
 /// </summary>
 static void Diagnosis(IReadOnlyList<AdvDiagnosis>diagnoses)
 {
  if(diagnoses.Count==0)throw new InvalidDataException("Informe o diagnóstico da prescrição. A ADV exige diagnóstico para Farmácia (página 10).");
  var sequences=new HashSet<int>();
  foreach(var d in diagnoses){if(d.Sequence is<1 or>99||!sequences.Add(d.Sequence))throw new InvalidDataException("Sequência de diagnóstico inválida ou repetida.");OneOf(d.DiagnosisType,"Tipo de diagnóstico",new[]{"P","A"});Text(d.DiagnosisCode,"Código do diagnóstico",30);OneOf(d.Classification,"Classificação do diagnóstico",new[]{"ICD10","CID10","ICD9"});
   // When both dates are missing, Date(null, …) always throws, reporting that one of the two is
   // required.
   if(string.IsNullOrEmpty(d.DiagnosisDate)&&string.IsNullOrEmpty(d.SymptomsDate))Date(null,"Diagnóstico ou início dos sintomas");
   if(!string.IsNullOrEmpty(d.DiagnosisDate))Date(d.DiagnosisDate,"Data do diagnóstico");
   if(!string.IsNullOrEmpty(d.SymptomsDate))Date(d.SymptomsDate,"Data dos sintomas");
  }
 }
 /// <summary>
 /// Checks every line; eligibility forces one-day acts, and update decides whether invoiceAmount or
 /// requestedAmount is the amount used.
 /// </summary>
 static void Lines(IReadOnlyList<AdvRequestLine>lines,bool eligibility,bool update)
 {
  if(lines.Count==0)throw new InvalidDataException("Adicione pelo menos um artigo à elegibilidade ADV.");
  var sequences=new HashSet<string>(StringComparer.Ordinal);
  foreach(var line in lines)
  {
   Text(line.Sequence,"Sequência da linha",30);
   if(!sequences.Add(line.Sequence))throw new InvalidDataException("Sequência de linha ADV repetida.");
   Text(line.MedicalActCode,"Código de acto do prestador",12);
   if(line.ServiceType!=4)throw new InvalidDataException("O POS Farmácia envia apenas actos do serviço 4 (Farmácia).");
   Date(line.StartDate,"Data de início do acto");Date(line.EndDate,"Data de fim do acto");
   // Comparing the strings ordinally gives date order here only because both have just passed the
   // fixed-width yyyy-MM-dd check.
   if(string.CompareOrdinal(line.EndDate,line.StartDate)<0||eligibility&&line.StartDate!=line.EndDate)throw new InvalidDataException("Datas do acto inválidas; na elegibilidade a data inicial e final devem coincidir.");
   // Units must be above 0, at most 999999.999999, and have no more than 6 decimals: 1.5 passes,
   // but 0.0000001 changes when rounded and fails.
   if(line.RequestedUnits<=0||line.RequestedUnits>999999.999999m||decimal.Round(line.RequestedUnits,6)!=line.RequestedUnits)throw new InvalidDataException("Quantidade ADV inválida.");
   if(line.IvaPercentage is < 0 or > 99)throw new InvalidDataException("Taxa de IVA ADV inválida.");
   if(update){Amount(line.InvoiceAmount,"Montante facturado da linha");if(line.RequestedAmount is not null)throw new InvalidDataException("Na actualização use invoiceAmount por linha (tabela, página 31).");}
   else{if(line.InvoiceAmount is not null)throw new InvalidDataException("Na criação use requestedAmount por linha.");if(!eligibility||line.RequestedAmount is not null)Amount(line.RequestedAmount,"Montante da linha");}
   Optional(line.DoctorCode,"Cédula do médico",30);
   if(line.LineNotes is not null)foreach(var note in line.LineNotes)
   {Text(note.NoteText,"Texto da nota",1000);Date(note.NoteDate,"Data da nota");OneOf(note.NoteType,"Tipo de anotação",new[]{"PROVIDER"});}
  }
 }
 /// <summary>
 /// Eligibility reservation: when the accident flag is S, the work-accident flag becomes required,
 /// and continuous treatment requires a unit total.
 /// </summary>
 public static void Reservation(AdvReservationRequest value)
 {
  Identity(value.PayerCode,value.MemberCode,value.LocalCode);
  Text(value.ProviderReference,"Referência única do atendimento",250);Optional(value.UserName,"Utilizador",250);
  OneOf(value.InsuranceType,"Ramo",new[]{"S","D"});OneOf(value.LocationType,"Local de atendimento",new[]{"FARMA"});
  OneOf(value.ContinuousTreatment,"Cuidados continuados",new[]{"S","N"});OneOf(value.Accident,"Acidente",new[]{"S","N"});
  // A missing work-accident flag is checked as "", which is not S or N, so it throws.
  if(value.Accident=="S"||value.WorkRelatedAccident is not null)OneOf(value.WorkRelatedAccident??"","Acidente de trabalho",new[]{"S","N"});
  // `is not (>0 and <=999)` also matches null, so a missing total fails when continuous treatment
  // is S.
  if(value.ContinuousTreatment=="S"&&value.TotalUnitsNo is not (>0 and<=999))throw new InvalidDataException("Informe o total de unidades do tratamento (1–999).");
  if(value.TotalUnitsNo is < 0 or > 999)throw new InvalidDataException("Total de unidades inválido.");
  Optional(value.MemberPhoneNo,"Telefone",30);
  // Only digits are counted, so "+244 9xx" style spacing and symbols are allowed as long as there
  // are at least 9 digits.
  if(!string.IsNullOrWhiteSpace(value.MemberPhoneNo)&&value.MemberPhoneNo.Count(char.IsDigit)<9)throw new InvalidDataException("O telefone do beneficiário deve ter pelo menos 9 algarismos.");
  Optional(value.MemberEmail,"Email",60);
  if(!string.IsNullOrWhiteSpace(value.MemberEmail)&&!MailAddress.TryCreate(value.MemberEmail,out _))throw new InvalidDataException("Email do beneficiário inválido.");
  Diagnosis(value.ClaimDiagnosisList);Lines(value.ClaimLineList,eligibility:true,update:false);
 }
 /// <summary>
 /// update selects the invoice-update rules: the ADV code and an update reason become required, and
 /// lines carry invoiceAmount instead of requestedAmount.
 /// </summary>
 public static void Claim(AdvClaimRequest value,bool update)
 {
  Identity(value.PayerCode,value.MemberCode,value.LocalCode);
  Text(value.AuthorizationCode,"Código de elegibilidade ADV",30);Text(value.ProviderReference,"Referência da factura",250);Date(value.InvoiceDate,"Data da factura");
  OneOf(value.LineOfBusiness,"Ramo",new[]{"S","D"});OneOf(value.LocationType,"Local de atendimento",new[]{"FARMA"});
  OneOf(value.ContinuousTreatment,"Cuidados continuados",new[]{"S","N"});
  if(value.LastContTreatmentInvoice is not null)OneOf(value.LastContTreatmentInvoice,"Última factura",new[]{"S","N"});
  if(value.ContinuousTreatment=="S"&&value.TotalUnitsNo is not (>0 and<=999))throw new InvalidDataException("Informe o total de unidades do tratamento (1–999).");
  // A missing reason is checked as an empty string against AdvReferenceValues.UpdateReasons.
  if(update){Text(value.Code,"Código da factura ADV",30);OneOf(value.UpdateReasonCode??"","Motivo de actualização",AdvReferenceValues.UpdateReasons);}
  else if(value.Code is not null||value.UpdateReasonCode is not null)throw new InvalidDataException("Código ADV e motivo de actualização não se aplicam à criação da factura.");
  Amount(value.InvoiceAmount,"Total da factura");Diagnosis(value.ClaimDiagnosisList);Lines(value.ClaimLineList,eligibility:false,update);
  // Lines has already run Amount on the chosen per-line amount for both claim modes, so the
  // null-forgiving operators below rely on that earlier check.
  var lineAmounts=value.ClaimLineList.Select(line=>update?line.InvoiceAmount:line.RequestedAmount).ToList();
  // The rounding happens after summing: lines of 10.004 and 5.001 add up to 15.005, which
  // decimal.Round's default to-even rounding turns into 15.00, so it matches an invoice total of
  // 15.00.
  if(lineAmounts.Any(amount=>amount!.Currency!=value.InvoiceAmount.Currency)||decimal.Round(lineAmounts.Sum(amount=>amount!.Value),2)!=decimal.Round(value.InvoiceAmount.Value,2))
   throw new InvalidDataException("O total e a moeda da factura devem coincidir com as linhas.");
  // Each credit or debit note checks itself; this runs only after every header and line check has
  // passed.
  if(value.CreditDebitNoteList is not null)foreach(var note in value.CreditDebitNoteList)note.Validate();
 }
}
