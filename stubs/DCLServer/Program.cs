// Stand-in for the DCL, the remote lab's two SOAP web services (DCLTicketServer and
// DCLExperimentService); it is not the real lab and commands no lab machine. Accounts and
// experiments come from appsettings.json, tickets and jobs live in memory. A job waits behind its
// experiment's earlier jobs, then spends PhaseSeconds in compilation and PhaseSeconds in execution;
// a program with C# syntax errors ends finished_Failed with those errors as its "Compiler Output".
// It also serves the results page (resultUrlHeader + ticket) and a placeholder camera picture.
using System.Net;
using System.ServiceModel;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using SoapCore;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSoapCore();
builder.Services.AddSingleton<Lab>();
builder.Services.AddSingleton<TicketServer>();
builder.Services.AddSingleton<ExperimentService>();
var app = builder.Build();
((IApplicationBuilder)app).UseSoapEndpoint<TicketServer>("/DCLTicketServer.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
((IApplicationBuilder)app).UseSoapEndpoint<ExperimentService>("/DCLExperimentService.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
app.MapGet("/results/{ticket}", (string ticket, Lab lab) =>
{
    var page = lab.ResultPage(ticket);
    return page == null ? Results.NotFound("Unknown ticket") : Results.Content(page, "text/html");
});
app.MapGet("/camera/{name}", () => Results.File(Path.Combine(AppContext.BaseDirectory, "camera.png"), "image/png"));
app.Run();

public class Job
{
    public string Ticket, Username, Experiment, Program, CompilerOutput, State;
    public DateTime UsageStart, Submitted, Since;
}

public class Lab
{
    readonly object sync = new object();
    readonly List<Job> tickets = new List<Job>();
    readonly Dictionary<string, DateTime> freeSince = new Dictionary<string, DateTime>();
    readonly IConfiguration config;

    public Lab(IConfiguration config) { this.config = config; }

    public string[] Experiments => config.GetSection("Experiments").Get<string[]>() ?? new string[0];
    TimeSpan Phase => TimeSpan.FromSeconds(config.GetValue("PhaseSeconds", 5.0));

    public bool Login(string username, string password) =>
        config.GetSection("Accounts").GetChildren().Any(a => a["Username"] == username && a["Password"] == password);

    public T Locked<T>(Func<T> f) { lock (sync) { Advance(); return f(); } }

    public Job Find(string ticket) => tickets.FirstOrDefault(t => t.Ticket == ticket);

    public string NewTicket(string username) => Locked(() =>
    {
        var job = new Job { Ticket = Guid.NewGuid().ToString("N"), Username = username, UsageStart = DateTime.Now };
        tickets.Add(job);
        return job.Ticket;
    });

    public string[] JobsOf(string username) => Locked(() => tickets
        .Where(t => t.Username == username && t.Experiment != null)
        .OrderByDescending(t => t.Submitted).Select(t => t.Ticket).ToArray());

    public void Free(string ticket) => Locked(() =>
    {
        var job = Find(ticket);
        if (job != null && Running(job)) freeSince[job.Experiment] = DateTime.Now;
        return tickets.Remove(job);
    });

    public string Use(string ticket, string experiment, string program) => Locked(() =>
    {
        var job = Find(ticket);
        if (job == null) return "S_ERROR_UNKNOWN_TICKET";
        if (!Experiments.Contains(experiment)) return "S_ERROR_UNKNOWN_EXPERIMENT";
        if (job.Experiment != null) return "S_ERROR_TICKET_IN_USE";
        var errors = CSharpSyntaxTree.ParseText(program ?? "").GetDiagnostics()
            .Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.ToString());
        job.Experiment = experiment;
        job.Program = program;
        job.CompilerOutput = string.Join("\n", errors);
        job.State = "queued";
        job.Submitted = DateTime.Now;
        return "S_OK";
    });

    public string Cancel(string ticket) => Locked(() =>
    {
        var job = Find(ticket);
        if (job == null || job.Experiment == null) return "S_ERROR_UNKNOWN_TICKET";
        if (!Active(job)) return "S_ERROR_JOB_ENDED";
        if (Running(job)) freeSince[job.Experiment] = DateTime.Now;
        job.State = "canceled";
        return "S_OK";
    });

    public int QueueOf(string experiment) => Locked(() =>
        Experiments.Contains(experiment) ? tickets.Count(t => t.Experiment == experiment && t.State == "queued") : -1);

    public int JobsAhead(string ticket) => Locked(() => Find(ticket) is Job job
        ? tickets.Count(t => t.Experiment == job.Experiment && Active(t) && t.Submitted < job.Submitted) : -1);

    static bool Active(Job j) => j.State == "queued" || Running(j);
    static bool Running(Job j) => j.State == "compilation" || j.State == "execution";

    // Moves each experiment's jobs on in submission order: only the first active job runs, and a
    // phase ends PhaseSeconds after it began, at that moment rather than at the time of this call.
    void Advance()
    {
        var now = DateTime.Now;
        foreach (var experiment in Experiments)
        {
            freeSince.TryGetValue(experiment, out var free);
            foreach (var job in tickets.Where(t => t.Experiment == experiment && Active(t)).OrderBy(t => t.Submitted))
            {
                if (job.State == "queued")
                {
                    job.State = "compilation";
                    job.Since = job.Submitted > free ? job.Submitted : free;
                }
                if (job.State == "compilation" && now >= job.Since + Phase)
                {
                    job.Since += Phase;
                    job.State = job.CompilerOutput == "" ? "execution" : "finished_Failed";
                }
                if (job.State == "execution" && now >= job.Since + Phase)
                {
                    job.Since += Phase;
                    job.State = "finished_Successful";
                }
                if (Running(job)) break;
                free = job.Since;
            }
            freeSince[experiment] = free;
        }
    }

    public string ResultPage(string ticket) => Locked(() =>
    {
        var job = Find(ticket);
        if (job == null || job.Experiment == null) return null;
        return "<html><head><title>DCL results</title></head><body><h1>" + WebUtility.HtmlEncode(job.Experiment) + "</h1>"
            + "<p>Ticket: " + job.Ticket + "</p><p>State: " + job.State + "</p>"
            + "<h2>Code</h2><pre>" + WebUtility.HtmlEncode(job.Program) + "</pre>"
            + "<h2>Compiler Output</h2><pre>" + WebUtility.HtmlEncode(job.CompilerOutput) + "</pre></body></html>";
    });
}

[ServiceContract(Namespace = "http://tempuri.org/")]
public class TicketServer
{
    readonly Lab lab;
    public TicketServer(Lab lab) { this.lab = lab; }

    [OperationContract]
    public string GetNewTicket(string username, string password) =>
        lab.Login(username, password) ? lab.NewTicket(username) : "S_ERROR_INVALID_LOGIN";

    // nextExperiment would tell of a further page of tickets; the whole list always fits in one.
    [OperationContract]
    public string[] GetTicketList(string username, string password, out bool nextExperiment)
    {
        nextExperiment = false;
        if (!lab.Login(username, password)) return new[] { "S_ERROR_INVALID_LOGIN" };
        var list = lab.JobsOf(username);
        return list.Length == 0 ? new[] { "S_ERROR_NOTHING_FOUND" } : list;
    }

    [OperationContract]
    public void FreeTicket(string ticket) => lab.Free(ticket);

    [OperationContract]
    public DateTime GetUsageStart(string ticket) => lab.Locked(() => lab.Find(ticket)?.UsageStart ?? DateTime.MinValue);
}

[ServiceContract(Namespace = "http://tempuri.org/")]
public class ExperimentService
{
    const string UnknownTicket = "S_ERROR_UNKNOWN_TICKET";
    readonly Lab lab;
    public ExperimentService(Lab lab) { this.lab = lab; }

    [OperationContract]
    public string[] ListExperiments() => lab.Experiments;

    [OperationContract]
    public string UseExperiment(string ticket, string experiment, string program) => lab.Use(ticket, experiment, program);

    [OperationContract]
    public void FreeTicket(string ticket) => lab.Free(ticket);

    [OperationContract]
    public int GetQueueofExperiment(string experiment) => lab.QueueOf(experiment);

    [OperationContract]
    public string GetExperimentStatus(string ticket) => lab.Locked(() => lab.Find(ticket)?.State ?? UnknownTicket);

    [OperationContract]
    public int GetQueueTime(string ticket) => lab.JobsAhead(ticket);

    [OperationContract]
    public string CancelExperiment(string ticket) => lab.Cancel(ticket);

    [OperationContract]
    public string[] GetResultList(string ticket) => lab.Locked(() =>
    {
        var job = lab.Find(ticket);
        if (job?.Experiment == null) return null;
        return job.CompilerOutput == "" ? new[] { "Code" } : new[] { "Code", "Compiler Output" };
    });

    [OperationContract]
    public string GetResultType(string result) => result == "Code" || result == "Compiler Output" ? "String" : "Unknown";

    [OperationContract]
    public string GetStringResult(string ticket, string result) => lab.Locked(() =>
    {
        var job = lab.Find(ticket);
        if (job?.Experiment == null) return UnknownTicket;
        return result == "Code" ? job.Program : result == "Compiler Output" ? job.CompilerOutput : "S_ERROR_UNKNOWN_RESULT";
    });

    [OperationContract]
    public string GetExperimentTypeofTicket(string ticket) => lab.Locked(() => lab.Find(ticket)?.Experiment ?? UnknownTicket);
}
