[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.one-nordic.se/Finance/WorkOrder/1.0")]
public class WorkOrdersWorkOrder {
    
    private string companyIDField;
    
    private string companyShortIDField;
    
    private string idField;
    
    private string nameField;
    
    private System.DateTime validFromDateField;
    
    private System.DateTime validToDateField;
    
    private string statusIDField;
    
    private string costCenterIDField;
    
    private string categoryIDField;
    
    private string accountingTypeField;
    
    private string projectManagerIDField;
    
    private string projectManagerNameField;
    
    private string frameworkAgreementIDField;
    
    private WorkOrdersWorkOrderCustomer customerField;
    
    private string scopeOfWorkField;
    
    private string forecastStatusIDField;
    
    private string businessIDField;
    
    private string activityIDField;
    
    private string activityNameField;
    
    private System.DateTime financiallyClosedDateField;
    
    private bool financiallyClosedDateFieldSpecified;
    
    private System.DateTime financialClearingDateField;
    
    private bool financialClearingDateFieldSpecified;
    
    private System.DateTime technicallyClosedDateField;
    
    private bool technicallyClosedDateFieldSpecified;
    
    private System.DateTime technicalClearingDateField;
    
    private bool technicalClearingDateFieldSpecified;
    
    private string unprofitableProjectYearField;
    
    private string projectInterestRateStatusIDField;
    
    private string productIDField;
    
    private string geographicalAreaIDField;
    
    private string geographicalAreaNameField;
    
    private string internalCostObjectIDField;
    
    private string internalCostFunctionIDField;
    
    private string internalCostTypeIDField;
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
    public string CompanyID {
        get {
            return this.companyIDField;
        }
        set {
            this.companyIDField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
    public string CompanyShortID {
        get {
            return this.companyShortIDField;
        }
        set {
            this.companyShortIDField = value;
        }
    }
    
    public string ID {
        get {
            return this.idField;
        }
        set {
            this.idField = value;
        }
    }
    
    public string Name {
        get {
            return this.nameField;
        }
        set {
            this.nameField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
    public System.DateTime ValidFromDate {
        get {
            return this.validFromDateField;
        }
        set {
            this.validFromDateField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
    public System.DateTime ValidToDate {
        get {
            return this.validToDateField;
        }
        set {
            this.validToDateField = value;
        }
    }
    
    public string StatusID {
        get {
            return this.statusIDField;
        }
        set {
            this.statusIDField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
    public string CostCenterID {
        get {
            return this.costCenterIDField;
        }
        set {
            this.costCenterIDField = value;
        }
    }
    
    public string CategoryID {
        get {
            return this.categoryIDField;
        }
        set {
            this.categoryIDField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
    public string AccountingType {
        get {
            return this.accountingTypeField;
        }
        set {
            this.accountingTypeField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
    public string ProjectManagerID {
        get {
            return this.projectManagerIDField;
        }
        set {
            this.projectManagerIDField = value;
        }
    }
    
    public string ProjectManagerName {
        get {
            return this.projectManagerNameField;
        }
        set {
            this.projectManagerNameField = value;
        }
    }
    
    public string FrameworkAgreementID {
        get {
            return this.frameworkAgreementIDField;
        }
        set {
            this.frameworkAgreementIDField = value;
        }
    }
    
    public WorkOrdersWorkOrderCustomer Customer {
        get {
            return this.customerField;
        }
        set {
            this.customerField = value;
        }
    }
    
    public string ScopeOfWork {
        get {
            return this.scopeOfWorkField;
        }
        set {
            this.scopeOfWorkField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
    public string ForecastStatusID {
        get {
            return this.forecastStatusIDField;
        }
        set {
            this.forecastStatusIDField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
    public string BusinessID {
        get {
            return this.businessIDField;
        }
        set {
            this.businessIDField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
    public string ActivityID {
        get {
            return this.activityIDField;
        }
        set {
            this.activityIDField = value;
        }
    }
    
    public string ActivityName {
        get {
            return this.activityNameField;
        }
        set {
            this.activityNameField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
    public System.DateTime FinanciallyClosedDate {
        get {
            return this.financiallyClosedDateField;
        }
        set {
            this.financiallyClosedDateField = value;
        }
    }
    
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool FinanciallyClosedDateSpecified {
        get {
            return this.financiallyClosedDateFieldSpecified;
        }
        set {
            this.financiallyClosedDateFieldSpecified = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
    public System.DateTime FinancialClearingDate {
        get {
            return this.financialClearingDateField;
        }
        set {
            this.financialClearingDateField = value;
        }
    }
    
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool FinancialClearingDateSpecified {
        get {
            return this.financialClearingDateFieldSpecified;
        }
        set {
            this.financialClearingDateFieldSpecified = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
    public System.DateTime TechnicallyClosedDate {
        get {
            return this.technicallyClosedDateField;
        }
        set {
            this.technicallyClosedDateField = value;
        }
    }
    
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool TechnicallyClosedDateSpecified {
        get {
            return this.technicallyClosedDateFieldSpecified;
        }
        set {
            this.technicallyClosedDateFieldSpecified = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
    public System.DateTime TechnicalClearingDate {
        get {
            return this.technicalClearingDateField;
        }
        set {
            this.technicalClearingDateField = value;
        }
    }
    
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool TechnicalClearingDateSpecified {
        get {
            return this.technicalClearingDateFieldSpecified;
        }
        set {
            this.technicalClearingDateFieldSpecified = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
    public string UnprofitableProjectYear {
        get {
            return this.unprofitableProjectYearField;
        }
        set {
            this.unprofitableProjectYearField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
    public string ProjectInterestRateStatusID {
        get {
            return this.projectInterestRateStatusIDField;
        }
        set {
            this.projectInterestRateStatusIDField = value;
        }
    }
    
    public string ProductID {
        get {
            return this.productIDField;
        }
        set {
            this.productIDField = value;
        }
    }
    
    public string GeographicalAreaID {
        get {
            return this.geographicalAreaIDField;
        }
        set {
            this.geographicalAreaIDField = value;
        }
    }
    
    public string GeographicalAreaName {
        get {
            return this.geographicalAreaNameField;
        }
        set {
            this.geographicalAreaNameField = value;
        }
    }
    
    public string InternalCostObjectID {
        get {
            return this.internalCostObjectIDField;
        }
        set {
            this.internalCostObjectIDField = value;
        }
    }
    
    public string InternalCostFunctionID {
        get {
            return this.internalCostFunctionIDField;
        }
        set {
            this.internalCostFunctionIDField = value;
        }
    }
    
    public string InternalCostTypeID {
        get {
            return this.internalCostTypeIDField;
        }
        set {
            this.internalCostTypeIDField = value;
        }
    }
}
