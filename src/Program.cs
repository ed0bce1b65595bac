using DinkToPdf;
using DinkToPdf.Contracts;
using DotNetEnv;

internal class Program
{
    private static void Main(string[] args)
    {
        // Load the .env file before the builder is created so its values are already environment
        // variables when configuration reads them.
        Env.Load();

        var builder = WebApplication.CreateBuilder(args);

        // Add services to the container.

        // The models leave their optional fields non-nullable: binding must not require them.
        builder.Services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
        // Learn more about configuring Swagger/OpenAPI at https://aka.ms/aspnetcore/swashbuckle
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();
        // One shared converter: SynchronizedConverter runs every conversion on a single thread, as
        // the native wkhtmltopdf library requires.
        builder.Services.AddSingleton<IConverter>(new SynchronizedConverter(new PdfTools()));
        builder.Services.AddTransient<BelvoRo.Services.PdfService>();

        builder.Services.AddCors(options =>
        {
            options.AddPolicy("AllowAll", policy =>
            {
                policy.AllowAnyOrigin()
                      .AllowAnyHeader()
                      .AllowAnyMethod();
            });
        });


        var app = builder.Build();
        app.UseStaticFiles();

        // Configure the HTTP request pipeline.

           app.UseSwagger();
           app.UseSwaggerUI();


        app.UseHttpsRedirection();

        app.UseRouting();

        // CORS must sit between UseRouting and UseAuthorization for the policy to apply to mapped
        // endpoints.
        app.UseCors("AllowAll");

        app.UseAuthorization();

        app.MapControllers();

        app.Run();
    }
}
