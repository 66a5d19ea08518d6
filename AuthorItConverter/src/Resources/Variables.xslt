<?xml version="1.0" encoding="utf-8"?>
<!-- The project's variable set: every variable of the export with its value (or its first listed value). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:ait="http://www.authorit.com/xml/authorit" exclude-result-prefixes="ait">
  <xsl:template match="/ait:Variables">
    <CatapultVariableSet>
      <xsl:for-each select="ait:Variable">
        <xsl:variable name="value" select="(ait:Value | ait:ListOfValues/ait:Item)[1]"/>
        <Variable Name="{ait:Name}" EvaluatedDefinition="{$value}"><xsl:value-of select="$value"/></Variable>
      </xsl:for-each>
    </CatapultVariableSet>
  </xsl:template>
</xsl:stylesheet>
