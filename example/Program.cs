// The library's example: creates a checkout on the stand-in API from stubs/, reads it back and asks whether it is paid; the stand-in leaves it unpaid.
using AlleNo.Server; using AlleNo.Server.Stubs;
if(args.Length!=2){Console.Error.WriteLine("Usage: dotnet run --project example -- <amountUsd> <orderReference>");return 2;}
const string secret="example-api-secret";
try{using var client=new Client("ps_pk_"+new string('0',48),secret,new CheckoutApiStandIn(secret));var created=await client.CreateCheckoutAsync(args[0],args[1],args[1]);var id=Protocol.Text(created,"id");Console.WriteLine(id);Console.WriteLine(Protocol.Text(created,"checkout_url"));Console.WriteLine(Protocol.Text(created,"amount_usd"));var checkout=await client.GetCheckoutAsync(id);
 try{Console.WriteLine(Protocol.AssertPaidCheckout(checkout,id,args[1],args[0]));}catch(AlleNoException unpaid){Console.WriteLine(unpaid.Message);}}
catch(AlleNoException refused){Console.Error.WriteLine(refused.Message);return 1;}
return 0;
