-- RALTAVIO database: every table that parts 003, 004 and 005 read or write.
-- Run once on master by 004's datacheck (one batch, so the tables are named RALTAVIO.dbo.x). Column order follows the code's ordinal reads.
CREATE DATABASE RALTAVIO;

CREATE TABLE RALTAVIO.dbo.actions_table (
    actiondate datetime DEFAULT (getdate())
);

CREATE TABLE RALTAVIO.dbo.actionslog_table (
    ext nvarchar(255),
    name nvarchar(255),
    action nvarchar(255),
    actiontype nvarchar(255),
    actiondate datetime DEFAULT (getdate())
);

CREATE TABLE RALTAVIO.dbo.ad_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    ext nvarchar(255),
    title nvarchar(255) DEFAULT '',
    department nvarchar(255) DEFAULT '',
    company nvarchar(255) DEFAULT '',
    home nvarchar(255) DEFAULT '',
    pager nvarchar(255) DEFAULT '',
    mobile nvarchar(255) DEFAULT '',
    fax nvarchar(255) DEFAULT '',
    iphone nvarchar(255) DEFAULT '',
    manager nvarchar(255) DEFAULT '',
    office nvarchar(255) DEFAULT '',
    email nvarchar(255) DEFAULT '',
    telephone nvarchar(255) DEFAULT '',
    location nvarchar(255) DEFAULT '',
    name nvarchar(255) DEFAULT '',
    custom nvarchar(255) DEFAULT '',
    upn nvarchar(255) DEFAULT '',
    assistant nvarchar(255) DEFAULT '',
    secretary nvarchar(255) DEFAULT ''
);

CREATE TABLE RALTAVIO.dbo.calendar_table (
    ext nvarchar(255),
    event nvarchar(max),
    location nvarchar(max),
    startdate nvarchar(50),
    enddate nvarchar(50),
    ismeeting nvarchar(50),
    isallday nvarchar(50),
    isrecurring nvarchar(50),
    isonlinemeeting nvarchar(50),
    freebusy nvarchar(50),
    notes nvarchar(max)
);

CREATE TABLE RALTAVIO.dbo.callhistory_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    calldate datetime DEFAULT (getdate()),
    clid nvarchar(255),
    src nvarchar(255),
    dst nvarchar(255),
    dcontext nvarchar(255),
    channel nvarchar(255),
    dstchannel nvarchar(255),
    lastapp nvarchar(255),
    lastdata nvarchar(255),
    duration int,
    billsec int,
    disposition nvarchar(50),
    amaflags int,
    accountcode nvarchar(255),
    uniqueid nvarchar(max),
    userfield nvarchar(255),
    server nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.calls_table (
    channel nvarchar(255),
    callerid nvarchar(255),
    calleridname nvarchar(255),
    state nvarchar(50),
    extension nvarchar(255),
    seconds nvarchar(50),
    server nvarchar(255),
    context nvarchar(255),
    privilege nvarchar(255),
    account nvarchar(255),
    priority nvarchar(255),
    uniqueid nvarchar(255),
    linkid nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.chat_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    toext nvarchar(255),
    fromext nvarchar(255),
    msg nvarchar(max),
    msgtime datetime DEFAULT (getdate()),
    msgread bit DEFAULT 0
);

CREATE TABLE RALTAVIO.dbo.cidblockvisible_table (
    ext nvarchar(255),
    name nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.cidlookup_table (
    cid nvarchar(255) PRIMARY KEY,
    cidname nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.cucm_table (
    ipaddress nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.customobjects_table (
    number nvarchar(255),
    name nvarchar(255),
    devicetype nvarchar(50)
);

CREATE TABLE RALTAVIO.dbo.customorder_table (
    myext nvarchar(255),
    exten nvarchar(255),
    sorder int
);

CREATE TABLE RALTAVIO.dbo.customorderloc_table (
    myext nvarchar(255),
    exten nvarchar(255),
    location nvarchar(255),
    sorder int
);

CREATE TABLE RALTAVIO.dbo.customphonebook_table (
    localuser nvarchar(255),
    ext nvarchar(255),
    location nvarchar(255),
    locationtype nvarchar(50)
);

CREATE TABLE RALTAVIO.dbo.deployment_table (
    filename nvarchar(255),
    filever nvarchar(50),
    filedata image
);

CREATE TABLE RALTAVIO.dbo.deploymentinfo_table (
    clientver nvarchar(255),
    whatsnew nvarchar(max),
    productkey nvarchar(255),
    mycompany nvarchar(255),
    cenddate nvarchar(255),
    clc nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.devices_table (
    server nvarchar(255),
    devicetype nvarchar(50),
    number nvarchar(255),
    name nvarchar(255),
    dial nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.DI_MC_table (
    name nvarchar(255),
    ip nvarchar(255),
    port nvarchar(50)
);

CREATE TABLE RALTAVIO.dbo.DI_Medical_ptTable (
    ext nvarchar(255),
    room nvarchar(255),
    bed nvarchar(255),
    ptlname nvarchar(255),
    ptfname nvarchar(255),
    ptid nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.dialmatchvlan_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    dialmatch nvarchar(255),
    alerttype nvarchar(255),
    ipstart nvarchar(255),
    alertuser nvarchar(255),
    message nvarchar(max)
);

CREATE TABLE RALTAVIO.dbo.excluded_table (
    ext nvarchar(255),
    exttoexclude nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.excludedeg_table (
    ext nvarchar(255),
    location nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.excludedlco_table (
    ext nvarchar(255),
    exttoexclude nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.forwards_table (
    forwardfrom nvarchar(255),
    forwardto nvarchar(255),
    expires datetime
);

CREATE TABLE RALTAVIO.dbo.globalab_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    primaryphone nvarchar(255),
    name nvarchar(255),
    category nvarchar(255),
    company nvarchar(255),
    email nvarchar(255),
    email2 nvarchar(255),
    addr1 nvarchar(255),
    addr2 nvarchar(255),
    city nvarchar(255),
    state nvarchar(255),
    zip nvarchar(50),
    country nvarchar(255),
    firstname nvarchar(255),
    lastname nvarchar(255),
    title nvarchar(255),
    department nvarchar(255),
    ipphone nvarchar(255),
    mobile nvarchar(255),
    home nvarchar(255),
    pager nvarchar(255),
    fax nvarchar(255),
    manager nvarchar(255),
    office nvarchar(255),
    location nvarchar(255),
    notes nvarchar(1000),
    custom1 nvarchar(255),
    custom2 nvarchar(255),
    custom3 nvarchar(255),
    custom4 nvarchar(255),
    custom5 nvarchar(255),
    custom6 nvarchar(255),
    custom7 nvarchar(255),
    custom8 nvarchar(255),
    custom9 nvarchar(255),
    custom10 nvarchar(255),
    updated bit DEFAULT 0
);

CREATE TABLE RALTAVIO.dbo.globalabpermissions_table (
    ext nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.globalphonebook_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    phone nvarchar(255),
    name nvarchar(255),
    phonetype nvarchar(255),
    category nvarchar(255),
    company nvarchar(255),
    address nvarchar(max),
    email nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.heartbeat_table (
    exten nvarchar(255),
    lastbeat datetime DEFAULT (getdate()),
    notes nvarchar(max),
    version nvarchar(255),
    platform nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.huntstatus_table (
    name nvarchar(255),
    number nvarchar(255),
    CallsAbandoned nvarchar(50) DEFAULT '0',
    CallsActive nvarchar(50) DEFAULT '0',
    CallsBusyAttempts nvarchar(50) DEFAULT '0',
    CallsInProgress nvarchar(50) DEFAULT '0',
    CallsRingNoAnswer nvarchar(50) DEFAULT '0',
    HuntListInService nvarchar(50) DEFAULT '0',
    MembersAvailable nvarchar(50) DEFAULT '0',
    CallsQueued nvarchar(50) DEFAULT '0',
    LineGroupMembersAvailable nvarchar(50) DEFAULT '0',
    LongestCallWaitingInQueue nvarchar(50) DEFAULT '0',
    MaxQueueDepthExceeded nvarchar(50) DEFAULT '0',
    MaxQueueWaitTimerExceeded nvarchar(50) DEFAULT '0',
    QueueCallsAbandoned nvarchar(50) DEFAULT '0',
    QeueCallsRingNoAnswer nvarchar(50) DEFAULT '0'
);

CREATE TABLE RALTAVIO.dbo.lyncusers_table (
    uri nvarchar(255),
    ccotherphone nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.manualdevices_table (
    number nvarchar(255),
    name nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.meetme_table (
    channel nvarchar(255),
    cidnum nvarchar(255),
    cidname nvarchar(255),
    uniqueid nvarchar(255),
    meetme nvarchar(255),
    usernum nvarchar(50),
    status nvarchar(50)
);

CREATE TABLE RALTAVIO.dbo.MelleTec_ptTable (
    ext nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.messages_table (
    messid nvarchar(255),
    subject nvarchar(255),
    messfile image
);

CREATE TABLE RALTAVIO.dbo.notes_table (
    ext nvarchar(255),
    notes nvarchar(max)
);

CREATE TABLE RALTAVIO.dbo.onpagegroups_table (
    name nvarchar(255),
    description nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.operations_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    operation nvarchar(50),
    server nvarchar(255),
    exten nvarchar(255),
    destination nvarchar(255),
    operationdate datetime DEFAULT (getdate()),
    sep nvarchar(255) DEFAULT ''
);

CREATE TABLE RALTAVIO.dbo.otherext_table (
    ext nvarchar(255),
    otherext nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.paginggroups_table (
    type nvarchar(50),
    ext nvarchar(255),
    name nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.pagingvlan_table (
    name nvarchar(255),
    vlan nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.parked_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    server nvarchar(255),
    exten nvarchar(255),
    channel nvarchar(255),
    timeout nvarchar(50),
    callerid nvarchar(255),
    calleridname nvarchar(255),
    parktime datetime DEFAULT (getdate())
);

CREATE TABLE RALTAVIO.dbo.parkedfor_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    callerid nvarchar(255),
    calleridname nvarchar(255),
    parkedby nvarchar(255),
    parktime datetime DEFAULT (getdate()),
    parkedforname nvarchar(255),
    parkedforext nvarchar(255),
    lastupdate datetime DEFAULT (getdate()),
    channel nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.pendingtransfer_table (
    channel nvarchar(255),
    tempchannel nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.pforsettings_table (
    licensecount nvarchar(255),
    version nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.pforusage_table (
    lastdate datetime DEFAULT (getdate())
);

CREATE TABLE RALTAVIO.dbo.phonemessage911_table (
    ext nvarchar(255),
    name nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.phonemessages_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    toext nvarchar(255),
    toname nvarchar(255),
    fromext nvarchar(255),
    fromname nvarchar(255),
    phoneip nvarchar(255),
    title nvarchar(255),
    message nvarchar(max),
    prompt nvarchar(255),
    directoryname nvarchar(255),
    directorynumber nvarchar(255),
    soundfile nvarchar(255),
    messagetype nvarchar(50),
    messagetime datetime DEFAULT (getdate())
);

CREATE TABLE RALTAVIO.dbo.phonemessageshistory_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    toext nvarchar(255),
    toname nvarchar(255),
    fromext nvarchar(255),
    fromname nvarchar(255),
    phoneip nvarchar(255),
    title nvarchar(255),
    message nvarchar(max),
    prompt nvarchar(255),
    directoryname nvarchar(255),
    directorynumber nvarchar(255),
    soundfile nvarchar(255),
    messagetype nvarchar(50),
    messagetime datetime DEFAULT (getdate())
);

CREATE TABLE RALTAVIO.dbo.pictures_table (
    ext nvarchar(255),
    pic image
);

CREATE TABLE RALTAVIO.dbo.picturespermissions_table (
    ext nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.pt_table (
    actiondate datetime DEFAULT (getdate())
);

CREATE TABLE RALTAVIO.dbo.redirectrules_table (
    redtype nvarchar(50),
    redfrom nvarchar(255),
    redto nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.redirectusers_table (
    ext nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.registeredphones_table (
    ext nvarchar(255),
    name nvarchar(255),
    ipaddr nvarchar(255),
    httpd nvarchar(50),
    reg nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.ringgroups (
    server nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.runningclients_table (
    platform nvarchar(255),
    pk nvarchar(255),
    cname nvarchar(255),
    ver nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.script_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    ext nvarchar(255),
    hunt nvarchar(255),
    script nvarchar(max)
);

CREATE TABLE RALTAVIO.dbo.security_table (
    ext nvarchar(255),
    password nvarchar(255),
    slevel nvarchar(50),
    notes nvarchar(255),
    groupname nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.securitygroups_table (
    groupname nvarchar(255),
    CID nvarchar(50),
    FWD nvarchar(50),
    TRANSFER nvarchar(50)
);

CREATE TABLE RALTAVIO.dbo.servers_table (
    server nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.settings_table (
    name nvarchar(100) NOT NULL UNIQUE,
    value nvarchar(250)
);

CREATE TABLE RALTAVIO.dbo.sharedlines_table (
    name nvarchar(255),
    address nvarchar(255),
    ext nvarchar(255),
    primaryext nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.speeddial_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    exten nvarchar(255),
    number nvarchar(255),
    category nvarchar(255),
    notes nvarchar(max),
    name nvarchar(255),
    email nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.status_table (
    rowguid uniqueidentifier DEFAULT (newid()),
    exten nvarchar(255),
    name nvarchar(255),
    status nvarchar(50),
    notes nvarchar(max) DEFAULT '',
    returndate nvarchar(255) DEFAULT ''
);

CREATE TABLE RALTAVIO.dbo.tapilocations_table (
    location nvarchar(255),
    startnum bigint,
    endnum bigint
);

CREATE TABLE RALTAVIO.dbo.tapinames_table (
    ext nvarchar(255) PRIMARY KEY,
    name nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.TAPMessages_table (
    messageid uniqueidentifier DEFAULT (newid()),
    messagetime datetime DEFAULT (getdate()),
    toext nvarchar(255),
    message nvarchar(max),
    accepted bit DEFAULT 0,
    attempts int DEFAULT 0,
    messagetype nvarchar(50),
    unit nvarchar(255),
    room nvarchar(255),
    bed nvarchar(255),
    event nvarchar(255),
    webserverip nvarchar(255),
    webserverport nvarchar(50)
);

CREATE TABLE RALTAVIO.dbo.tempdeploymentinfo_table (
    clientver nvarchar(255),
    whatsnew nvarchar(max),
    productkey nvarchar(255),
    mycompany nvarchar(255),
    cenddate nvarchar(255),
    clc nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.temprimary_table (
    address nvarchar(255),
    primaryext nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.treatashunt_table (
    ext nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.treatasshared_table (
    ext nvarchar(255),
    controlphone nvarchar(255)
);

CREATE TABLE RALTAVIO.dbo.unifiedstatus_table (
    ext nvarchar(255),
    name nvarchar(255),
    status nvarchar(255),
    statusDetail nvarchar(255),
    source nvarchar(255),
    note nvarchar(max),
    rawData nvarchar(max),
    lastUpdate datetime DEFAULT (getdate())
);

CREATE TABLE RALTAVIO.dbo.usage_table (
    ext nvarchar(255),
    pcname nvarchar(255),
    lastdate datetime DEFAULT (getdate())
);

CREATE TABLE RALTAVIO.dbo.voicemail_table (
    extension nvarchar(255),
    server nvarchar(255),
    vmnew nvarchar(50),
    vmold nvarchar(50)
);

CREATE TABLE RALTAVIO.dbo.xmppstatus_table (
    jid nvarchar(255),
    presence nvarchar(50),
    status nvarchar(255),
    lastdate datetime DEFAULT (getdate()),
    xml nvarchar(max)
);
